using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;

namespace IxroTro.Services;

public sealed class AppAuthState : AuthenticationStateProvider
{
    private static readonly ClaimsPrincipal Anonymous = new(new ClaimsIdentity());

    private readonly IHttpContextAccessor _httpContextAccessor;
    private ClaimsPrincipal _currentUser = Anonymous;

    public AppAuthState(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // An authenticated HttpContext user wins. An anonymous request resets to Anonymous, and
        // with no HttpContext the last cached principal is kept.
        var httpUser = _httpContextAccessor.HttpContext?.User;
        if (httpUser?.Identity?.IsAuthenticated == true)
        {
            _currentUser = httpUser;
        }
        else if (_httpContextAccessor.HttpContext != null)
        {
            _currentUser = Anonymous;
        }

        return Task.FromResult(new AuthenticationState(_currentUser));
    }

    public void SignIn(string userName)
    {
        // A non-empty authentication type makes IsAuthenticated true; the name claim type lets
        // Identity.Name return userName.
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.Name, userName)
        ], "ApplicationCookie", ClaimTypes.Name, ClaimTypes.Role);

        _currentUser = new ClaimsPrincipal(identity);
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public void SignOut()
    {
        _currentUser = Anonymous;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
}
