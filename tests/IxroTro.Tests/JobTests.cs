/*
 * Runs each panel job end to end against the shared PanelFixture. Plain HTTP clients check
 * redirects, cookies and served markup. bUnit contexts from NewCircuit render pages and the layout
 * over a real service scope and drive their forms and buttons. All tests share one host and one
 * DraroVia.Stub process, so each test signs in with its own email, because registering the same
 * email twice is refused. Tests that change shared state (profiles, filter status, update version,
 * journal) either undo the change or can pass only once per fixture. UI steps sit inside
 * WaitForAssertion because the components load data asynchronously: a Find or Click that throws is
 * retried until it succeeds or Wait runs out.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Bunit;
using IxroTro.Components.Layout;
using IxroTro.Components.Pages;
using IxroTro.Models;
using IxroTro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxroTro.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the program's host, services and pages.</summary>
[Collection("panel")]
public sealed class JobTests(PanelFixture fixture)
{
    /// <summary>
    /// Every WaitForAssertion below gets this upper bound; when it runs out, the test fails with
    /// the last assertion's error.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Job01_Start_ServesThePanelAndSendsAnonymousUsersToLogin()
    {
        // CreateClient turns automatic redirects off, so the redirect for /hosts comes back as is
        // and its Location can be checked. The login page shows the no-licence text because the
        // service answers GetLicenseInfo with NoLicense.
        var client = fixture.CreateClient();

        var login = await PanelFixture.ReadPageAsync(client, "/account/login");
        var hosts = await client.GetAsync("/hosts");

        Assert.Contains("Войти", login);
        Assert.Contains("Лицензия отсутствует", login);
        Assert.Equal(HttpStatusCode.Redirect, hosts.StatusCode);
        // The redirect uses the capitalised /Account/Login path and percent-encodes the return
        // path: /hosts becomes %2Fhosts.
        Assert.EndsWith("/Account/Login?ReturnUrl=%2Fhosts", hosts.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Job03_Register_SignsInThroughTheLoginHandler()
    {
        // The using declarations dispose in reverse order: first the bUnit context, then the scope
        // whose services the context falls back to.
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        var page = ctx.Render<Register>();
        // Each field is found by its id. Change raises the change event that binds the value into
        // the form.
        foreach (var (id, value) in new[] { ("email", "register@test"), ("nick", "reg"), ("name", "Анна"), ("lastName", "Смирнова"), ("password", "pw2"), ("confirmPassword", "pw2") })
        {
            page.Find("#" + id).Change(value);
        }

        page.Find("form").Submit();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Registration does not set a cookie inside the circuit. It ends with a navigation to the
        // login handler with a token. The test then requests that address with a fresh HTTP
        // client, as a browser would after the navigation.
        page.WaitForAssertion(() => Assert.Contains("/account/login-handler?token=", nav.Uri), Wait);
        var client = fixture.CreateClient();
        // PathAndQuery drops bUnit's base address, so only the handler path and token are
        // requested from the test host.
        var handler = await client.GetAsync(new Uri(nav.Uri).PathAndQuery);
        var home = await PanelFixture.ReadPageAsync(client, "/");

        // The redirect to the root and a home page that shows the new email prove the handler set
        // the sign-in cookie on this client.
        Assert.Equal("/", handler.Headers.Location!.OriginalString);
        Assert.Contains("Настройки фильтрации", home);
        Assert.Contains("register@test", home);
    }

    [Fact]
    public async Task Job04_Login_RefusesAWrongPasswordThenReturnsToTheAskedPage()
    {
        // Only creates the account login@test with PanelFixture.Password; the returned client is
        // not used.
        await fixture.SignedInClientAsync("login@test");
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        // The circuit's request context is the anonymous one the login page was opened with.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Navigating first puts returnUrl into the URI the Login page reads, so a successful
        // sign-in carries /hosts on to the handler.
        nav.NavigateTo("/account/login?returnUrl=%2Fhosts");
        var page = ctx.Render<Login>();

        page.Find("#email").Change("login@test");
        page.Find("#password").Change("wrong");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Некорректные логин и(или) пароль", page.Markup), Wait);
        // The Change is wrapped so that it is retried if the password input is not usable yet
        // after the error render.
        page.WaitForAssertion(() => page.Find("#password").Change(PanelFixture.Password), Wait);
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("/account/login-handler?token=", nav.Uri), Wait);
        var client = fixture.CreateClient();
        var handler = await client.GetAsync(new Uri(nav.Uri).PathAndQuery);
        var hosts = await client.GetAsync("/hosts");

        // The handler follows the returnUrl from the page. With its cookie, the client now gets
        // 200 for /hosts instead of the login redirect seen in Job01.
        Assert.Equal("/hosts", handler.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, hosts.StatusCode);
        // NewCircuit registers the scope's own AuthenticationStateProvider in the context, so it
        // reports the user the Login page signed in.
        var state = await ctx.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.Equal("login@test", state.User.Identity?.Name);
    }

    [Fact]
    public async Task Job05_Logout_EndsTheSession()
    {
        var client = await fixture.SignedInClientAsync("logout@test");

        var page = await client.GetAsync("/account/logout");
        var handler = await client.GetAsync("/account/logout-handler");
        var home = await client.GetAsync("/");

        // Logout takes two redirects: the page sends the client to the handler, and the handler
        // sends it to the login page. After that, the root redirects again because the cookie is
        // no longer accepted.
        Assert.EndsWith("/account/logout-handler", page.Headers.Location!.OriginalString);
        Assert.Equal("/account/login", handler.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);

        // The handler's request still carries the signed-in user while the program signs out.
        using var scope = fixture.Factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "logout@test")], "Cookies")),
            RequestServices = scope.ServiceProvider
        };
        // LogoutAsync runs directly on the service of this scope, whose HttpContext carries a
        // Cookies identity. Afterwards the same scope's AuthenticationStateProvider must report no
        // authenticated user.
        await scope.ServiceProvider.GetRequiredService<DraroViaAppService>().LogoutAsync();
        var state = await scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.False(state.User.Identity?.IsAuthenticated);
    }

    [Fact]
    public async Task Job06_Privacy_ShowsTheLicenceAgreement()
    {
        // The client is anonymous: the licence agreement page must open without signing in.
        var page = await PanelFixture.ReadPageAsync(fixture.CreateClient(), "/account/privacy");

        Assert.Contains("<h2 class=\"npl-page-title\">Лицензионное соглашение</h2>", page);
        Assert.Contains("1. Предмет соглашения", page);
    }

    [Fact]
    public async Task Job07_Shell_ShowsLicenceUserAndFilterStatus()
    {
        var client = await fixture.SignedInClientAsync("shell@test");

        // The journal page is read only for the shared layout: licence text, signed-in email, the
        // filter shown as on, and the link to /licenses.
        var page = await PanelFixture.ReadPageAsync(client, "/journal");

        Assert.Contains("Лицензия отсутствует", page);
        Assert.Contains("shell@test", page);
        Assert.Contains(">Включен</span>", page);
        Assert.Contains("href=\"/licenses\"", page);
    }

    [Fact]
    public async Task Job08_Filter_PausesFromTheDialogAndResumes()
    {
        var (scope, ctx) = await SignedInCircuitAsync("filter@test");
        using var _ = scope;
        await using var __ = ctx;
        var layout = ctx.Render<MainLayout>();

        // Turning the filter off opens a dialog. Choosing 60 minutes and applying sets a pause,
        // which the layout then shows with its minutes.
        layout.WaitForAssertion(() => Click(layout, "Выключить"), Wait);
        layout.WaitForAssertion(() => layout.Find("input[value='60']").Change("60"), Wait);
        layout.WaitForAssertion(() => Click(layout, "Применить"), Wait);
        layout.WaitForAssertion(() => Assert.Contains("Приостановлен (60 мин)", layout.Markup), Wait);
        // Resuming must bring the label back to on, which also leaves the shared filter status as
        // Job07 expects it.
        Click(layout, "Включить");

        layout.WaitForAssertion(() => Assert.Contains(">Включен</span>", layout.Markup), Wait);
    }

    [Fact]
    public async Task Job09_Updates_CheckInstallAndWaitForTheNewVersion()
    {
        var (scope, ctx) = await SignedInCircuitAsync("update@test");
        using var _ = scope;
        await using var __ = ctx;
        var layout = ctx.Render<MainLayout>();

        // The check finds 9.9.9 because the fixture started the service with
        // --UpdateVersion=9.9.9.
        layout.WaitForAssertion(() => Click(layout, "Проверить обновления"), Wait);
        layout.WaitForAssertion(() => Assert.Contains($"Доступна версия {PanelFixture.UpdateVersion}", layout.Markup), Wait);
        // Installing confirms the update. Each later status poll adds 25 to the progress (25, 50,
        // 75, 100), and the poll after it reaches 100 makes 9.9.9 the running version.
        Click(layout, "Установить");
        layout.WaitForAssertion(() => Assert.Contains($"Загрузка обновления {PanelFixture.UpdateVersion}", layout.Markup), Wait);
        // The layout then calls npWaitForRestart and navigates with ForceLoad. In Loose mode the
        // JS call is recorded without a setup, and BunitNavigationManager keeps the navigation in
        // History.
        layout.WaitForAssertion(() => ctx.JSInterop.VerifyInvoke("npWaitForRestart"), Wait);
        var nav = (Bunit.TestDoubles.BunitNavigationManager)ctx.Services.GetRequiredService<NavigationManager>();
        layout.WaitForAssertion(() => Assert.Contains(nav.History, h => h.Options.ForceLoad), Wait);
        // The service now runs 9.9.9 and has no update left, so this test can pass only once per
        // fixture.
        var shell = await scope.ServiceProvider.GetRequiredService<DraroViaAppService>().GetShellInfoAsync("update@test", true);

        Assert.Equal(PanelFixture.UpdateVersion, shell.VersionInfo);
    }

    [Fact]
    public async Task Job10_Settings_CreateEditSaveMakeDefaultAndRemoveAProfile()
    {
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        var service = scope.ServiceProvider.GetRequiredService<DraroViaAppService>();
        var home = ctx.Render<Home>();
        // Creating a profile copies one into a new profile with the next Id. The page gives no
        // handle to the new profile, so the test reads it back through the service.
        home.WaitForAssertion(() => Click(home, "Создать новый профиль"), Wait);
        var created = await WaitForNewProfileAsync(service);

        home.Find("select.npl-select").Change(created.Id.ToString());
        // The name input becoming enabled shows that the page has switched to the selected copy.
        home.WaitForAssertion(() => Assert.False(home.Find("#profileName").HasAttribute("disabled")), Wait);
        home.Find("#profileName").Change("Детский");
        home.FindAll("input[type=checkbox]")[0].Change(false); // Dynamic, on in the copied standard profile
        // The .exe checkbox is found through the text of its label and checked, which marks that
        // extension as blocked.
        home.FindAll("label").First(l => l.TextContent.Contains(".exe")).QuerySelector("input")!.Change(true);
        home.Find("form").Submit();
        home.WaitForAssertion(() => Assert.Contains("Детский", home.Find("select.npl-select").TextContent), Wait);
        Click(home, "Применить профиль");
        home.WaitForAssertion(() => Assert.Equal("Детский", service.GetProfileSettingsAsync().Result.Value!.DefaultProfileName), Wait);
        // The copy is now the default, so the page refuses to delete it and shows the
        // default-profile message instead.
        Click(home, "Удалить профиль");
        home.WaitForAssertion(() => Assert.Contains("Профиль по умолчанию нельзя удалить!", home.Markup), Wait);
        var saved = (await service.GetProfileSettingsAsync(created.Id)).Value!;

        Assert.False(saved.Dynamic);
        Assert.True(saved.FileTypes.SelectMany(t => t.Extensions).Single(e => e.Name == "EXE").Blocked);
        // Cleanup runs in this order because the default profile cannot be removed: the standard
        // profile becomes the default first, then the copy is removed and must be gone from the
        // list.
        var standard = saved.Profiles.Single(p => p.IsStandard).Id;
        Assert.True((await service.SetDefaultProfileAsync(standard)).Succeeded);
        Assert.True((await service.RemoveProfileAsync(created.Id)).Succeeded);
        Assert.DoesNotContain((await service.GetProfileSettingsAsync()).Value!.Profiles, p => p.Id == created.Id);
    }

    [Fact]
    public async Task Job11_MyResources_AddToggleDeleteAndExport()
    {
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        var page = ctx.Render<Hosts>();
        page.WaitForAssertion(() => page.Find("#hostNew"), Wait);

        // A host added without choosing an access is shown as denied. Selecting option 2 before
        // the next submit adds the host as allowed.
        page.Find("#hostNew").Change("blocked.job11");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("Запрещён", Access(page, "blocked.job11")), Wait);
        page.Find("#hostNew").Change("allowed.job11");
        page.Find("select").Change("2");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("Разрешён", Access(page, "allowed.job11")), Wait);
        // The first button in a row switches the host's access. The second button deletes the row,
        // after which Access returns null.
        Row(page, "blocked.job11").QuerySelector("button")!.Click();
        page.WaitForAssertion(() => Assert.Equal("Разрешён", Access(page, "blocked.job11")), Wait);
        Row(page, "allowed.job11").QuerySelectorAll("button")[1].Click();
        page.WaitForAssertion(() => Assert.Null(Access(page, "allowed.job11")), Wait);
        Click(page, "Экспорт");

        // Export reaches the browser as a JS eval of a script that holds the CSV as a base64 data
        // URL. The text between "base64," and the next quote is decoded back into UTF-8.
        var script = (string)ctx.JSInterop.VerifyInvoke("eval").Arguments[0]!;
        var base64 = script.Split("base64,")[1].Split('\'')[0];
        var csv = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        Assert.Contains("Ресурс;Доступ", csv);
        Assert.Contains("blocked.job11;Разрешён", csv);
        Assert.DoesNotContain("allowed.job11", csv);
    }

    [Fact]
    public async Task Job12_Licences_ListIsShownAndEveryChoiceIsRefused()
    {
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        var page = ctx.Render<Licenses>();
        page.WaitForAssertion(() => Click(page, "Выбрать"), Wait);
        page.WaitForAssertion(() => Assert.Contains("Выберите лицензию.", page.Markup), Wait);
        var chosen = await scope.ServiceProvider.GetRequiredService<DraroViaAppService>().SetLicenseAsync(7);

        Assert.False(chosen.Succeeded);
    }

    [Fact]
    public async Task Job13_Journal_PeriodSearchSortExportAndClear()
    {
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        // Clearing asks for confirmation through JS confirm; answering true lets the clear go
        // ahead.
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        var page = ctx.Render<Journal>();
        // The default period is today, so of the fixture's four records only the two written for
        // today show, and yesterday's does not.
        page.WaitForAssertion(() => Assert.Contains("today.example", page.Markup), Wait);
        Assert.DoesNotContain("yesterday.example", page.Markup);

        page.Find("#journalPeriod").Change("LastMonth");
        // Last month shows the record dated on the second day of the previous month and hides
        // today's.
        page.WaitForAssertion(() => Assert.Contains("lastmonth.example", page.Markup), Wait);
        Assert.DoesNotContain("today.example", page.Markup);
        page.Find("#journalPeriod").Change("Today");
        page.WaitForAssertion(() => Assert.Contains("today.example", page.Markup), Wait);
        // The search ignores case: the upper-case query still finds the today.example record
        // through its mixed-case category text.
        page.Find("#journalSearch").Input("НОВОСТ");
        Assert.Contains("today.example", page.Markup);
        page.Find("#journalSearch").Input("nothing-like-this");
        page.WaitForAssertion(() => Assert.Contains("Записи за выбранный период отсутствуют", page.Markup), Wait);
        page.Find("#journalSearch").Input("");
        // The two records for today have the same time. The service sorts by time descending with
        // LINQ's stable sort, so they keep the order they have in the file. Sorting by the user
        // column then puts them in alphabetical order, which here reverses them.
        page.WaitForAssertion(() => Assert.True(page.Markup.IndexOf("ivan") < page.Markup.IndexOf("boris")), Wait);
        page.FindAll("th").First(th => th.TextContent == "Пользователь").Click();
        page.WaitForAssertion(() => Assert.True(page.Markup.IndexOf("boris") < page.Markup.IndexOf("ivan")), Wait);
        Click(page, "Экспорт в CSV");
        page.WaitForAssertion(() => ctx.JSInterop.VerifyInvoke("eval"), Wait);
        // Clearing empties the whole journal, not only the period shown: the record from last
        // month is gone too. Like Job09, this test can pass only once per fixture.
        Click(page, "Очистить журнал");

        page.WaitForAssertion(() => Assert.Contains("Записи за выбранный период отсутствуют", page.Markup), Wait);
        page.Find("#journalPeriod").Change("LastMonth");
        page.WaitForAssertion(() => Assert.DoesNotContain("lastmonth.example", page.Markup), Wait);
    }

    /// <summary>
    /// Registers the account over HTTP, then logs in through the service of the new scope so that
    /// the circuit starts signed in. The caller must dispose both the scope and the context.
    /// </summary>
    private async Task<(IServiceScope, BunitContext)> SignedInCircuitAsync(string email)
    {
        await fixture.SignedInClientAsync(email);
        var (scope, ctx) = fixture.NewCircuit();
        var login = await scope.ServiceProvider.GetRequiredService<DraroViaAppService>()
            .LoginAsync(new LoginFormModel { Email = email, Password = PanelFixture.Password });
        Assert.True(login.Succeeded, login.ErrorMessage);
        return (scope, ctx);
    }

    private static async Task<ProfileSelectionItem> WaitForNewProfileAsync(DraroViaAppService service)
    {
        // Polls up to 100 times, 100 ms apart (about 10 s), until more than one profile exists. It
        // then takes the highest Id, which the service gives to the newest copy as the old maximum
        // plus one.
        for (var i = 0; i < 100; i++)
        {
            var profiles = (await service.GetProfileSettingsAsync()).Value!.Profiles;
            if (profiles.Count > 1)
            {
                return profiles.MaxBy(p => p.Id)!;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("No profile was created.");
    }

    /// <summary>
    /// Compares the trimmed button text exactly. First throws while no such button is rendered,
    /// which callers inside WaitForAssertion treat as a retry.
    /// </summary>
    internal static void Click<T>(IRenderedComponent<T> component, string text) where T : IComponent
        => component.FindAll("button").First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Single throws unless exactly one row has this host in its first cell.
    /// </summary>
    internal static AngleSharp.Dom.IElement Row<T>(IRenderedComponent<T> page, string host) where T : IComponent
        => page.FindAll(".npl-hosts-row").Single(r => r.Children[0].TextContent == host);

    /// <summary>
    /// Returns the text of the row's second cell, or null when the host has no row.
    /// </summary>
    internal static string? Access<T>(IRenderedComponent<T> page, string host) where T : IComponent
        => page.FindAll(".npl-hosts-row").SingleOrDefault(r => r.Children[0].TextContent == host)?.Children[1].TextContent;
}
