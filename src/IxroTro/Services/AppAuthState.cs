/*
 * Supplies Blazor's authentication state by reading the user from the current HttpContext until
 * SignIn or SignOut is called. After that call, the instance returns its own cached principal for
 * as long as it lives. Both methods set the flag before notifying, so subscribers receive the new
 * principal rather than one re-read from the request.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;

namespace IxroTro.Services;

public sealed class AppAuthState : AuthenticationStateProvider
{
    /// <summary>
    /// An identity created without an authentication type reports IsAuthenticated as false, so this
    /// principal counts as signed out.
    /// </summary>
    private static readonly ClaimsPrincipal Anonymous = new(new ClaimsIdentity());

    private readonly IHttpContextAccessor _httpContextAccessor;
    private ClaimsPrincipal _currentUser = Anonymous;
    /// <summary>
    /// Set by SignIn and SignOut and never cleared here, so after either call the request user is
    /// ignored.
    /// </summary>
    private bool _signedInOrOut;

    public AppAuthState(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Until SignIn or SignOut sets the principal, an authenticated HttpContext user wins and
        // an anonymous request resets to Anonymous. With no HttpContext, or after SignIn or
        // SignOut, the last cached principal is kept.
        var httpUser = _httpContextAccessor.HttpContext?.User;
        if (!_signedInOrOut && httpUser?.Identity?.IsAuthenticated == true)
        {
            _currentUser = httpUser;
        }
        else if (!_signedInOrOut && _httpContextAccessor.HttpContext != null)
        {
            _currentUser = Anonymous;
        }

        return Task.FromResult(new AuthenticationState(_currentUser));
    }

    public void SignIn(string userName)
    {
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.Name, userName)
        ], "ApplicationCookie", ClaimTypes.Name, ClaimTypes.Role);

        _currentUser = new ClaimsPrincipal(identity);
        _signedInOrOut = true;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public void SignOut()
    {
        _currentUser = Anonymous;
        _signedInOrOut = true;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
}
