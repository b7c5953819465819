/*
 * Shared fixture for the "panel" test collection, built once and used by every test in it. It
 * writes a temporary journal file with four records at local times computed from now. It starts
 * the DraroVia.Stub executable from the build output of the same configuration on a free localhost
 * port and waits until that port accepts TCP. Only then does it build the WebApplicationFactory
 * pointed at that address. Tests use it to get HTTP clients and bUnit contexts over service
 * scopes, and disposal stops the process and deletes the journal file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bunit;
using IxroTro.Models;
using IxroTro.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxroTro.Tests;

/// <summary>
/// Every class marked [Collection("panel")] shares one PanelFixture, and xUnit runs the tests of
/// one collection one after another.
/// </summary>
[CollectionDefinition("panel")]
public sealed class PanelCollection : ICollectionFixture<PanelFixture>;

/// <summary>
/// The stand-in service from stubs/ as its own process on a free localhost port, and the program's
/// host pointed at it through DraroVia:GrpcAddress.
/// </summary>
public sealed class PanelFixture : IAsyncLifetime
{
    public const string Password = "secret1";
    public const string UpdateVersion = "9.9.9";

    private Process? _standIn;
    private string _journalFile = string.Empty;

    internal WebApplicationFactory<Program> Factory { get; private set; } = null!;

    /// <summary>Local times of the journal records: two today, one yesterday, one last month.</summary>
    public DateTime Today { get; } = DateTime.Now - (DateTime.Now - DateTime.Today) / 2;
    /// <summary>
    /// Today above lies halfway between midnight and now (at 10:00 it is 05:00), so it stays inside
    /// the current day and is never in the future. Yesterday is noon of the day before.
    /// </summary>
    public DateTime Yesterday { get; } = DateTime.Today.AddHours(-12);
    /// <summary>
    /// On 15 March: 1 March, minus one month gives 1 February, plus one day gives 2 February.
    /// </summary>
    public DateTime LastMonth { get; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1).AddDays(1);

    public async ValueTask InitializeAsync()
    {
        // The service's journal reader skips the '#' line. It splits each record at ';' and reads
        // the offset-free times as local times.
        _journalFile = Path.GetTempFileName();
        await File.WriteAllLinesAsync(_journalFile,
        [
            "# time;user;host;page;allowed;categories",
            $"{Today:yyyy-MM-ddTHH:mm:ss};ivan;today.example;/news;0;Реклама, Новости",
            $"{Today:yyyy-MM-ddTHH:mm:ss};boris;second.example;/;1;",
            $"{Yesterday:yyyy-MM-ddTHH:mm:ss};petr;yesterday.example;/;1;",
            $"{LastMonth:yyyy-MM-ddTHH:mm:ss};anna;lastmonth.example;/a;1;Игры"
        ]);

        var port = FreePort();
        var binDir = new DirectoryInfo(AppContext.BaseDirectory);
        // With tests built into bin/Debug/net10.0 this yields "Debug", so the service is taken
        // from the same configuration.
        var configuration = binDir.Parent!.Name;
        var root = binDir;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
        {
            root = root.Parent!;
        }

        var standInDir = Path.Combine(root.FullName, "stubs", "DraroVia", "bin", configuration, "net10.0");
        // The service reads --JournalFile and --UpdateVersion from its configuration; --urls sets
        // the port it listens on.
        _standIn = Process.Start(new ProcessStartInfo(Path.Combine(standInDir, "DraroVia.Stub"))
        {
            WorkingDirectory = standInDir,
            ArgumentList = { "--urls", $"http://localhost:{port}", $"--JournalFile={_journalFile}", $"--UpdateVersion={UpdateVersion}" },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // The redirected output and error streams are read and discarded, so the child process
        // does not block on full pipes.
        _standIn.OutputDataReceived += (_, _) => { };
        _standIn.ErrorDataReceived += (_, _) => { };
        _standIn.BeginOutputReadLine();
        _standIn.BeginErrorReadLine();
        await WaitForPortAsync(port);

        Factory = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.UseSetting("DraroVia:GrpcAddress", $"http://localhost:{port}"));
    }

    public async ValueTask DisposeAsync()
    {
        await Factory.DisposeAsync();
        _standIn?.Kill(entireProcessTree: true);
        _standIn?.Dispose();
        File.Delete(_journalFile);
    }

    /// <summary>
    /// Automatic redirects are off so tests can read Location headers. The cookie container keeps
    /// the sign-in cookie across requests of one client.
    /// </summary>
    public HttpClient CreateClient()
        => Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>A circuit-like scope of the program's services, with a bUnit context over it.</summary>
    public (IServiceScope Scope, BunitContext Context) NewCircuit()
    {
        var scope = Factory.Services.CreateScope();
        var context = new BunitContext();
        // Loose mode gives default results for JS calls that have no setup and still records them
        // for VerifyInvoke.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        // Services bUnit lacks come from the scope. The scope's own AuthenticationStateProvider is
        // registered in the context, so pages and tests see the same sign-in state.
        context.Services.AddScoped(_ => scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>());
        return (scope, context);
    }

    /// <summary>Registers a new account through the program and redeems its token at the login handler.</summary>
    public async Task<HttpClient> SignedInClientAsync(string email)
    {
        using var scope = Factory.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<DraroViaAppService>().RegisterAsync(new RegisterFormModel
        {
            Email = email, Nick = "nick", Name = "Иван", LastName = "Петров", Password = Password, ConfirmPassword = Password
        });
        Assert.True(result.Succeeded, result.ErrorMessage);
        var client = CreateClient();
        // result.Value is the sign-in token. Redeeming it must set the cookie and redirect to the
        // root. An email that is already registered fails the Succeeded assertion above.
        var response = await client.GetAsync($"/account/login-handler?token={result.Value}&returnUrl=%2F");
        Assert.Equal("/", response.Headers.Location?.OriginalString);
        return client;
    }

    /// <summary>A page as the browser reads it, entities decoded.</summary>
    public static async Task<string> ReadPageAsync(HttpClient client, string path)
        => WebUtility.HtmlDecode(await client.GetStringAsync(path));

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task WaitForPortAsync(int port)
    {
        // Tries up to 300 times, 100 ms apart, for about 30 s. Once the process has exited, the
        // filter stops catching the SocketException, so it is thrown at once instead of retried.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("localhost", port);
                return;
            }
            catch (SocketException) when (!_standIn!.HasExited)
            {
                await Task.Delay(100);
            }
        }

        throw new TimeoutException("The stand-in service did not start.");
    }
}
