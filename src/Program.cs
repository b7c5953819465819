using System.Diagnostics;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components.Authorization;
using IxroTro.Services;

// The remove switch is handled before any host, port or single-instance work.
#if WINDOWS
if (args.Any(a => string.Equals(a, "-remove", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--remove", StringComparison.OrdinalIgnoreCase)))
{
    IxroTro.UninstallHandler.Run();
    return;
}
#endif

var builder = WebApplication.CreateBuilder(args);

// Support Linux service manager (systemd)
builder.Host.UseSystemd();

// Support multi-byte user names/paths on filesystem
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

// Kestrel HTTPS configuration (production: HTTP/5000 + HTTPS/5001 with PFX from %ProgramData%).
if (!builder.Environment.IsDevelopment())
{
    var certConfiguredPath = builder.Configuration["DraroVia:HttpsCertificatePath"] ?? "certs/npwebui-https.pfx";
    var certPassword = builder.Configuration["DraroVia:HttpsCertificatePassword"] ?? "CHANGE_ME_PFX_PASSWORD";
    var certPath = ResolveCertificatePath(certConfiguredPath);
    var httpsCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
        certPath,
        certPassword,
        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet);

    builder.WebHost.ConfigureKestrel(options =>
    {
        options.ListenLocalhost(5000);
        options.ListenLocalhost(5001, listen => listen.UseHttps(httpsCertificate));
    });
}

// Razor components with Interactive Server support
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

// Cookie authentication
builder.Services.AddAuthentication("Cookies")
    .AddCookie();
builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();
builder.Services.AddCascadingAuthenticationState();

// Application services (Scoped per Blazor circuit)
builder.Services.AddScoped<AppState>();
builder.Services.AddScoped<DraroViaGrpcClientFactory>();
builder.Services.AddScoped<DraroViaAppService>();

// AppAuthState: the sign-in and sign-out state of the login and logout flows
builder.Services.AddScoped<AppAuthState>();
// The same scoped AppAuthState instance serves as the AuthenticationStateProvider.
builder.Services.AddScoped<AuthenticationStateProvider>(sp =>
    sp.GetRequiredService<AppAuthState>());

// Singleton store shared with the login handler
builder.Services.AddSingleton<PendingLoginStore>();

// This runs before Build and Run, so a second launch exits before Kestrel tries to bind ports the
// running instance already holds.
StartOpenUiListener(args);

#if WINDOWS
builder.Services.AddHostedService<WindowsTrayIconService>();
#endif

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
    app.UseHsts();
}

app.UseHttpsRedirection();

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<IxroTro.Components.App>()
    .AddInteractiveServerRenderMode();

// Logout endpoint, triggered via a standard HTTP GET request.
app.MapGet("/account/logout-handler", async (
    HttpContext ctx,
    DraroViaAppService appService) =>
{
    await appService.LogoutAsync();
    ctx.Response.Redirect("/account/login");
});

// Login handler:Consume the server-side token via PendingLoginStore.
app.MapGet("/account/login-handler", async (
    HttpContext ctx,
    PendingLoginStore store,
    string? token,
    string? returnUrl) =>
{
    // A missing token never reaches the store, and any null result from the store sends the user
    // back to the login page.
    string? username = token is not null ? store.ConsumeToken(token) : null;

    if (username is null)
    {
        ctx.Response.Redirect("/account/login");
        return;
    }

    var claims = new[]
    {
        new System.Security.Claims.Claim(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
            username)
    };
    // The name claim type matches the identity's NameClaimType, so Identity.Name returns the
    // username.
    var identity = new System.Security.Claims.ClaimsIdentity(
        claims,
        "Cookies",
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
        "http://schemas.microsoft.com/ws/2008/06/identity/claims/role");

    await ctx.SignInAsync("Cookies", new System.Security.Claims.ClaimsPrincipal(identity));

    var redirect = string.IsNullOrWhiteSpace(returnUrl) ? "/" : returnUrl;
    // Forcing a leading slash keeps the redirect a path on this site rather than a relative or
    // absolute URL.
    if (!redirect.StartsWith('/'))
    {
        redirect = "/" + redirect;
    }
    // A path starting with "//" or "/\" would be read by browsers as a protocol-relative URL to
    // another host, so it falls back to the root.
    if (redirect.StartsWith("//") || redirect.StartsWith("/\\"))
    {
        redirect = "/";
    }

    ctx.Response.Redirect(redirect);
});

app.Run();


internal partial class Program
{
    internal static void StartOpenUiListener(string[] args)
    {
        using var currentProcess = Process.GetCurrentProcess();
        string? currentExePath = currentProcess.MainModule?.FileName;
        if (string.IsNullOrEmpty(currentExePath))
        {
            return;
        }

        foreach (var proc in Process.GetProcessesByName(currentProcess.ProcessName))
        {
            try
            {
                if (proc.Id == currentProcess.Id)
                {
                    continue;
                }

                // Only a process started from the same executable path counts. Errors from reading
                // another process are swallowed, and that process is skipped.
                if (!string.Equals(proc.MainModule?.FileName, currentExePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // On restart the old process tree is killed, with a wait of up to 5 s, and startup
                // continues.
                if (args.Any(a => string.Equals(a, "--restart", StringComparison.OrdinalIgnoreCase)))
                {
                    // Restart: kill the existing process (no signal)
                    try { proc.Kill(entireProcessTree: true); proc.WaitForExit(5000); }
                    catch { /* already exited */ }
                }
                else
                {
                    // Normal launch: signal existing process, then exit
                    SignalOpenUiEvent();
                    // This exits inside the loop, so the rest of startup never runs.
                    Environment.Exit(0);
                }
            }
            catch
            {
                // Best-effort
            }
            finally
            {
                proc.Dispose();
            }
        }
    }

    internal static void SignalOpenUiEvent()
    {
        // Retry a few times in case the existing process is just starting up
        for (int i = 0; i < 10; i++)
        {
            try
            {
                // "Local\" puts the event in the session namespace. Ten tries 100 ms apart give
                // about 1 s for the running instance to create it.
                using var ev = EventWaitHandle.OpenExisting("Local\\DraroViaOpenUI");
                ev.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);
            }
            catch
            {
                return; // access denied or other error, nothing we can do
            }
        }
    }

    internal static string ResolveCertificatePath(string configuredPath)
    {
        if (Path.IsPathRooted(configuredPath))
        {
            return configuredPath;
        }

        // Only the file name is kept, so "certs/npwebui-https.pfx" is looked up as
        // ProgramData\DraroVia\certs\npwebui-https.pfx.
        var programDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraroVia",
            "certs",
            Path.GetFileName(configuredPath));

        if (File.Exists(programDataPath))
        {
            return programDataPath;
        }

        // This fallback is not checked, so a missing file fails at load time.
        var basePath = Path.Combine(AppContext.BaseDirectory, configuredPath);

        return basePath;
    }
}
