/*
 * Checks, with xUnit and bUnit, the rules the app's pages and services keep. It covers where the
 * login handler redirects, how return URLs are made local, how a hosts file is imported, which
 * shell status texts appear, which profile, domain and registration requests are refused, and the
 * model rules for journal periods, URLs, CSV cells, login tokens and licence texts. RuleTests
 * shares the "panel" collection fixture for the app factory, HTTP clients and component circuits,
 * while ModelRuleTests builds its objects directly. Private members are reached by name through
 * reflection, so renaming NormalizeReturnUrl, GetDoneLicenseText or _tokens breaks these tests
 * only at run time.
 */
using System.Reflection;
using Bunit;
using IxroTro.Components.Pages;
using IxroTro.Models;
using IxroTro.Services;
using MelbeTix;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxroTro.Tests;

/// <summary>The rules, branches and refusals that the jobs rest on, against the stand-in.</summary>
[Collection("panel")]
public sealed class RuleTests(PanelFixture fixture)
{
    /// <summary>
    /// Upper bound for each WaitForAssertion poll, since uploads and list reloads finish
    /// asynchronously after the triggering call.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A bare relative path gains a leading slash, while the "//" and "/\" forms fall back to the
    /// root.
    /// </summary>
    [Theory]
    [InlineData("", "/")]
    [InlineData("hosts", "/hosts")]
    [InlineData("/journal?x=1", "/journal?x=1")]
    [InlineData("//evil.example", "/")]
    [InlineData("/\\evil.example", "/")]
    public async Task LoginHandler_ReturnUrlStaysOnThisSite(string returnUrl, string expected)
    {
        // The token comes from the app's own store so the handler can consume it, and each case
        // mints a fresh one because a token works only once.
        var token = fixture.Factory.Services.GetRequiredService<PendingLoginStore>().CreateToken("handler@test");

        var response = await fixture.CreateClient().GetAsync($"/account/login-handler?token={token}&returnUrl={Uri.EscapeDataString(returnUrl)}");

        // The null-forgiving Location means the response must be a redirect the client did not
        // follow, and OriginalString compares the raw relative text.
        Assert.Equal(expected, response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task LoginHandler_WithoutAValidTokenSendsBackToLogin()
    {
        var client = fixture.CreateClient();

        // No token at all, with a returnUrl that is then ignored, and an unknown token must both
        // land on the login page.
        var missing = await client.GetAsync("/account/login-handler?returnUrl=%2Fhosts");
        var unknown = await client.GetAsync("/account/login-handler?token=nope");

        Assert.Equal("/account/login", missing.Headers.Location!.OriginalString);
        Assert.Equal("/account/login", unknown.Headers.Location!.OriginalString);
    }

    [Fact]
    public void Login_NormalizesTheReturnUrlToALocalPath()
    {
        // The null-forgiving operator makes a renamed method fail here as a null reference.
        var normalize = typeof(Login).GetMethod("NormalizeReturnUrl", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The target is null because the method is static, and wrapping url in an array lets a
        // null pass as the single argument.
        string Run(string? url) => (string)normalize.Invoke(null, [url])!;

        Assert.Equal("/", Run(null));
        Assert.Equal("/settings", Run("settings"));
        Assert.Equal("/hosts?a=1", Run("/hosts?a=1"));
        Assert.Equal("/", Run("//evil.example"));
        Assert.Equal("/", Run("\\evil.example"));
        // A line break inside an otherwise local path is also refused and yields the root.
        Assert.Equal("/", Run("/a\nb"));
    }

    [Fact]
    public async Task HostsImport_SkipsHeaderAndCommentsAndReadsEverySeparatorAndAccessWord()
    {
        var (scope, ctx) = fixture.NewCircuit();
        using var _ = scope;
        await using var __ = ctx;
        var page = ctx.Render<Hosts>();
        // Waiting for the add field ensures the list has loaded before the upload starts.
        page.WaitForAssertion(() => page.Find("#hostNew"), Wait);
        // Trace: the BOM, the header row, the "#" line and the blank line are skipped, leaving
        // rows a to f, which gives the six imported. These rows use quoted semicolon, comma, tab
        // and plain semicolon separators; "allow" and "2" read as allowed, while an unknown word
        // or a missing column reads as forbidden.
        var file = "\uFEFFРесурс;Доступ\r\n# a comment\r\n\r\n\"a.import\";\"Разрешён\"\r\nb.import, запрещён\r\nc.import\tallow\r\nd.import;2\r\ne.import;неизвестно\r\nf.import\r\n";

        page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(file, "hosts.csv"));

        page.WaitForAssertion(() => Assert.Contains("Импортировано ресурсов: 6", page.Markup), Wait);
        Assert.Equal("Разрешён", JobTests.Access(page, "a.import"));
        Assert.Equal("Запрещён", JobTests.Access(page, "b.import"));
        Assert.Equal("Разрешён", JobTests.Access(page, "c.import"));
        Assert.Equal("Разрешён", JobTests.Access(page, "d.import"));
        Assert.Equal("Запрещён", JobTests.Access(page, "e.import"));
        Assert.Equal("Запрещён", JobTests.Access(page, "f.import"));
        // No row may exist for the header's first cell.
        Assert.Null(JobTests.Access(page, "Ресурс"));
        Assert.DoesNotContain("a comment", page.Markup);

        // A file over 5 MB is refused; the refusal stays shown after the list reloads.
        page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(new string('#', 5 * 1024 * 1024 + 1), "big.csv"));

        page.WaitForAssertion(() =>
        {
            // Finding the add field again shows the reload has finished, so the message is checked
            // after it.
            page.Find("#hostNew");
            Assert.Contains("Не удалось импортировать файл", page.Find(".validation-message").TextContent);
        }, Wait);
        // The refused file leaves the earlier import in place.
        Assert.Equal("Разрешён", JobTests.Access(page, "a.import"));
    }

    [Fact]
    public async Task Shell_StatusTexts_RoundPauseMinutesUpAndNameEveryState()
    {
        using var scope = fixture.Factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<DraroViaAppService>();
        // AppState comes from the same scope as the service, so it shows that service's changes.
        var state = scope.ServiceProvider.GetRequiredService<AppState>();

        // 2.1 minutes is shown as 3, rounded up, and a negative value means paused until reboot.
        await service.PauseFilterAsync(2.1);
        // Each state is read right after its call and asserted only at the end.
        var paused = state.Shell;
        await service.PauseFilterAsync(-1);
        var untilReboot = state.Shell;
        await service.StopFilterAsync();
        var stopped = state.Shell;
        // Toggling from the stopped state turns the filter back on.
        await service.ToggleStatusAsync();
        var toggled = state.Shell;

        Assert.Equal("Приостановлен (3 мин)", paused.StatusText);
        Assert.True(paused.IsPaused);
        Assert.Equal("Приостановлен (до перезагрузки)", untilReboot.StatusText);
        Assert.Equal(("Отключен", "Включить"), (stopped.StatusText, stopped.StatusActionText));
        Assert.True(stopped.IsStopped);
        Assert.Equal(("Включен", "Выключить"), (toggled.StatusText, toggled.StatusActionText));
    }

    [Fact]
    public async Task Refusals_StandardAndDefaultProfilesBlankDomainAndTakenEmail()
    {
        using var scope = fixture.Factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<DraroViaAppService>();
        var standard = (await service.GetProfileSettingsAsync()).Value!;
        Assert.True(standard.IsStandard);

        var saveStandard = await service.SaveProfileAsync(standard);
        var removeStandard = await service.RemoveProfileAsync(standard.SelectedProfileId);
        // The new profile is based on the standard one, and the highest Id is taken as the newest.
        await service.CreateNewProfileAsync(standard.SelectedProfileId);
        var created = (await service.GetProfileSettingsAsync()).Value!.Profiles.MaxBy(p => p.Id)!;
        // Making it default is what gets its removal refused.
        await service.SetDefaultProfileAsync(created.Id);
        var removeDefault = await service.RemoveProfileAsync(created.Id);
        // Restoring the standard default and removing the created profile keeps the shared fixture
        // as it was for other tests.
        await service.SetDefaultProfileAsync(standard.SelectedProfileId);
        await service.RemoveProfileAsync(created.Id);
        // A whitespace-only domain counts as blank.
        var blankDomain = await service.AddHostAsync("   ", 1);
        var form = new RegisterFormModel { Email = "taken@test", Nick = "n", Name = "n", LastName = "n", Password = "p", ConfirmPassword = "p" };
        // The first registration takes the email, so only the second is refused.
        await service.RegisterAsync(form);
        var taken = await service.RegisterAsync(form);

        Assert.Equal("Стандартный профиль нельзя изменять!", saveStandard.ErrorMessage);
        Assert.Equal("Стандартный профиль нельзя удалить!", removeStandard.ErrorMessage);
        Assert.Equal("Профиль по умолчанию нельзя удалить!", removeDefault.ErrorMessage);
        Assert.Equal("Введите домен.", blankDomain.ErrorMessage);
        Assert.Equal("Пользователь с таким Email уже зарегистрирован.", taken.ErrorMessage);
    }
}

/// <summary>Rules that need no service.</summary>
public sealed class ModelRuleTests
{
    [Fact]
    public void JournalPeriods_WeekStartsOnMondayAndMonthsFollowEachOther()
    {
        // Ranges must come back in UTC and are turned local so they compare with DateTime.Today.
        static (DateTime From, DateTime To) Local(JournalPeriod period)
        {
            var (from, to) = JournalPageModel.GetPeriodRange(period);
            Assert.Equal(DateTimeKind.Utc, from.Kind);
            return (from.ToLocalTime(), to.ToLocalTime());
        }

        var today = Local(JournalPeriod.Today);
        var yesterday = Local(JournalPeriod.Yesterday);
        var week = Local(JournalPeriod.CurrentWeek);
        var lastWeek = Local(JournalPeriod.LastWeek);
        var month = Local(JournalPeriod.CurrentMonth);
        var lastMonth = Local(JournalPeriod.LastMonth);

        Assert.Equal(DateTime.Today, today.From);
        // Each period ends exactly where the next one begins.
        Assert.Equal((DateTime.Today.AddDays(-1), DateTime.Today), yesterday);
        Assert.Equal(DayOfWeek.Monday, week.From.DayOfWeek);
        // For example, on a Wednesday the week starts on the Monday two days earlier.
        Assert.InRange((DateTime.Today - week.From).TotalDays, 0, 6);
        Assert.Equal((week.From.AddDays(-7), week.From), lastWeek);
        Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), month.From);
        // For example, in March the last month runs from 1 February to 1 March.
        Assert.Equal((month.From.AddMonths(-1), month.From), lastMonth);
        Assert.Equal(1, lastMonth.From.Day);
    }

    [Fact]
    public void JournalItem_FullUrlAppendsOnlyARealPage()
    {
        // The page is appended only when it is neither empty nor "/".
        Assert.Equal("h.example/p", new JournalItemModel { Host = "h.example", Page = "/p" }.FullUrl);
        Assert.Equal("h.example", new JournalItemModel { Host = "h.example", Page = "/" }.FullUrl);
        Assert.Equal("h.example", new JournalItemModel { Host = "h.example", Page = "" }.FullUrl);
    }

    [Fact]
    public void JournalCsv_QuotesEveryCellAndDoublesQuotes()
    {
        // Every cell is quoted and inner quotes are doubled, so a"b;c becomes "a""b;c", and null
        // gives an empty quoted cell.
        Assert.Equal("\"a\"\"b;c\"", Journal.Csv("a\"b;c"));
        Assert.Equal("\"\"", Journal.Csv(null!));
    }

    [Fact]
    public void PendingLogin_TokenWorksOnceAndNotAfterExpiry()
    {
        var store = new PendingLoginStore();
        var token = store.CreateToken("once@test");
        var expired = store.CreateToken("late@test");
        // The private dictionary is read so one entry's expiry can be backdated, with each value
        // holding an email and an expiry pair.
        var tokens = (System.Collections.IDictionary)typeof(PendingLoginStore)
            .GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
        tokens[expired] = ("late@test", DateTime.UtcNow.AddSeconds(-1));

        // A second use of the same token and a use of the expired one both return null.
        Assert.Equal("once@test", store.ConsumeToken(token));
        Assert.Null(store.ConsumeToken(token));
        Assert.Null(store.ConsumeToken(expired));
    }

    [Fact]
    public void LicenceText_TrialCountdownUnderTwentyDaysAndEndDate()
    {
        var text = typeof(DraroViaAppService).GetMethod("GetDoneLicenseText", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Run(LicenseInfo info)
        {
            // The args array lets the by-ref second argument be read back, and it must then equal
            // the licence Number.
            object?[] args = [info, 0];
            var result = (string)text.Invoke(null, args)!;
            Assert.Equal(info.Number, args[1]);
            return result;
        }

        // A trial counts down with a full stop, a non-trial under 20 days counts down without one,
        // and 20 days or more shows the end date as Now plus WorkDays.
        Assert.Equal("Количество дней до окончания пробного периода: 30.", Run(new LicenseInfo { Number = 1, WorkDays = 30, IsTrial = true }));
        Assert.Equal("Количество дней до окончания срока действия лицензионного соглашения: 19", Run(new LicenseInfo { Number = 2, WorkDays = 19 }));
        Assert.Equal($"Лицензия N3 активна до {DateTime.Now.AddDays(20).ToShortDateString()}", Run(new LicenseInfo { Number = 3, WorkDays = 20 }));
    }
}
