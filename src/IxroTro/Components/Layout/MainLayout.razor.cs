/*
 * Renders the page frame around every routed page: a header with logo, version text and navigation
 * links, a status bar with license, user, update and filter controls, the page `Body`, a footer,
 * an optional pause dialog and the framework error banner. On initialization it subscribes to
 * `AppState.Changed` and asks `AppService` for shell info when it is missing. It then loads the
 * update status; shell data is read from `AppState`, while update state lives in this component's
 * private fields. While an update is downloading or installing, a background loop polls the
 * service every two seconds, and after a pending install it reloads the page once the service
 * answers with a settled state. Filter actions go through `AppService` and, on failure, ask it to
 * refresh the shell, while `Dispose` unsubscribes and cancels the polling loop.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare attribute to the elements built here, including inside the raw markup
    /// strings, so that scoped stylesheet rules keyed on this attribute match them.
    /// </summary>
    private const string ScopeId = "b-j1q3aixzvk";
    private const string NavLinkClass = "nav-link npl-navlink-colors p-0";
    private const string NavItemStyle = "display: inline-block !important; margin-left: 2rem !important; white-space: nowrap !important;";
    private const string ButtonClass = "btn npl-btn";

    /// <summary>
    /// Cancelled only in `Dispose`; its token is passed to `Task.Delay` in the polling loop, so the
    /// loop ends at its next wait once the layout is gone.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Holds the value of the checked radio in the pause dialog. 0 routes `ApplyPauseAsync` to
    /// `StopFilterAsync`; any other value, including -1, is passed to `PauseFilterAsync`.
    /// </summary>
    private double _selectedPausePeriod = 30;
    /// <summary>
    /// Last update status from the service. It is null until a successful load and stays null when
    /// the shell is unauthenticated.
    /// </summary>
    private UpdateStatusModel? _update;
    /// <summary>
    /// True while a check or an install request runs, and passed as `disabled` to the update
    /// buttons.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// Null until the user runs a manual check. A false value makes the fallback state text say
    /// that the latest version is installed.
    /// </summary>
    private bool? _updateFound;
    /// <summary>
    /// Set from a failed service result, and shown ahead of any state text in `UpdateMessage`.
    /// </summary>
    private string? _updateError;
    /// <summary>
    /// Guards against a second polling loop; it is reset in the loop's `finally` so a later status
    /// can start a new one.
    /// </summary>
    private bool _watchingUpdate;
    private bool _showPauseModal;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private DraroViaAppService AppService { get; set; } = null!;

    [Inject]
    private AppState AppState { get; set; } = null!;

    /// <summary>
    /// Chosen by the operating system of the process running this component, not by the browser's
    /// platform.
    /// </summary>
    private string LogoFileName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "draroviaprologo.jpg"
        : "drarovialogo.jpg";

    /// <summary>
    /// The handler is attached before any await, so shell changes raised during the loads below
    /// already trigger a re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        AppState.Changed += HandleStateChanged;

        // On the logout page both the shell and the update loads are skipped, though the
        // subscription above still happens. The match is case-insensitive and anywhere in the URI.
        if (!NavigationManager.Uri.Contains("/account/logout", StringComparison.OrdinalIgnoreCase))
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            bool isAuth = authState.User.Identity?.IsAuthenticated ?? false;
            // Falls back to the name already held in the shell when the auth state carries no
            // identity name.
            string user = authState.User.Identity?.Name ?? AppState.Shell.UserName;
            // Shell info is fetched when no version text is stored yet, or when authentication
            // says signed in but the shell still says signed out.
            if (string.IsNullOrWhiteSpace(AppState.Shell.VersionInfo) || (isAuth && !AppState.Shell.IsAuthenticated))
            {
                await AppService.GetShellInfoAsync(user, isAuth);
            }

            // Runs after the shell fetch because `LoadUpdateStatusAsync` returns early unless
            // `AppState.Shell.IsAuthenticated` is true.
            await LoadUpdateStatusAsync();
        }
    }

    /// <summary>
    /// False when `_update` is null; only the Downloading, Installing and Pending states count as
    /// in progress.
    /// </summary>
    private bool IsUpdateInProgress => _update is { State: UpdateState.Downloading or UpdateState.Installing or UpdateState.Pending };

    /// <summary>
    /// Picks the text by priority: an error wins, then nothing if no status exists, then a
    /// per-state text. For example, Downloading with Progress 42 gives the percentage form, and a
    /// negative Progress gives the ellipsis form.
    /// </summary>
    private string UpdateMessage
    {
        get
        {
            if (!string.IsNullOrEmpty(_updateError))
            {
                return _updateError;
            }

            if (_update is null)
            {
                return string.Empty;
            }

            // States not listed here fall to the last arm, which shows text only after a manual
            // check returned `Found == false`.
            return _update.State switch
            {
                UpdateState.Available => $"Доступна версия {_update.Version}",
                UpdateState.Downloading => _update.Progress >= 0 ? $"Загрузка обновления {_update.Version}: {_update.Progress}%" : $"Загрузка обновления {_update.Version}...",
                UpdateState.Installing or UpdateState.Pending => $"Установка обновления {_update.Version}...",
                UpdateState.Failed => "Ошибка загрузки обновления",
                UpdateState.Error => "Ошибка установки обновления",
                _ => _updateFound == false ? "Установлена последняя версия" : string.Empty
            };
        }
    }

    /// <summary>
    /// A no-op unless the shell is authenticated. A failed result leaves `_update` unchanged and
    /// sets no error, so nothing new is shown.
    /// </summary>
    private async Task LoadUpdateStatusAsync()
    {
        if (!AppState.Shell.IsAuthenticated)
        {
            return;
        }

        var result = await AppService.GetUpdateStatusAsync();
        if (result.Succeeded)
        {
            _update = result.Value;
            if (IsUpdateInProgress)
            {
                // Started without awaiting so initialization or the install handler is not held
                // up. `_watchingUpdate` keeps repeated calls from starting parallel loops.
                _ = WatchUpdateProgressAsync();
            }
        }
    }

    /// <summary>
    /// Clearing the error and setting busy before the first await lets the event-triggered render
    /// show the disabled button while the request runs.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        _updateBusy = true;
        _updateError = null;

        try
        {
            var result = await AppService.CheckForUpdatesAsync();
            if (result.Succeeded)
            {
                _update = result.Value;
                // Stored separately from the state so the fallback text can tell a completed check
                // from no check at all.
                _updateFound = result.Value.Found;
                if (IsUpdateInProgress)
                {
                    _ = WatchUpdateProgressAsync();
                }
            }
            else
            {
                _updateError = result.ErrorMessage;
            }
        }
        finally
        {
            _updateBusy = false;
        }
    }

    /// <summary>
    /// Confirms with `true` and then reloads the status, which starts the polling loop if the
    /// service now reports a download or an install.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        _updateBusy = true;
        _updateError = null;

        try
        {
            var result = await AppService.ConfirmUpdateAsync(true);
            if (!result.Succeeded)
            {
                _updateError = result.ErrorMessage;
                return;
            }

            await LoadUpdateStatusAsync();
        }
        finally
        {
            _updateBusy = false;
        }
    }

    /// <summary>
    /// Polls every two seconds. Trace: Downloading keeps looping. Pending sets `installing` and
    /// starts the client watcher, after which failed polls are tolerated, and the first settled
    /// state forces a page reload. Without `installing`, a failed poll or a settled state simply
    /// ends the loop.
    /// </summary>
    private async Task WatchUpdateProgressAsync()
    {
        if (_watchingUpdate)
        {
            return;
        }

        _watchingUpdate = true;
        var installing = false;
        try
        {
            while (!_disposeCts.IsCancellationRequested)
            {
                // The flag makes sure the client restart watcher is started at most once per loop,
                // even if several polls still report Pending.
                if (!installing && _update?.State == UpdateState.Pending)
                {
                    installing = true;
                    await StartRestartWatcherAsync();
                }

                // Cancellation makes this throw `OperationCanceledException`, which the empty
                // catch below absorbs so disposal ends the loop quietly.
                await Task.Delay(2000, _disposeCts.Token);
                var result = await AppService.GetUpdateStatusAsync();
                if (!result.Succeeded)
                {
                    if (installing)
                    {
                        // Сервис перезапускается; продолжаем опрос до его возврата.
                        continue;
                    }
                    break;
                }

                _update = result.Value;
                // The loop runs outside any event handler, so the re-render has to be dispatched
                // through `InvokeAsync` to the renderer's context.
                await InvokeAsync(StateHasChanged);
                if (!IsUpdateInProgress)
                {
                    if (installing)
                    {
                        // Новая версия уже запустилась – обновляем страницу.
                        NavigationManager.Refresh(true);
                        return;
                    }

                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Reset on every exit path, including cancellation, so a later status load can watch
            // again.
            _watchingUpdate = false;
        }
    }

    /// <summary>
    /// Запускает на стороне клиента ожидание перезапуска сервиса после установки обновления.
    /// </summary>
    private async Task StartRestartWatcherAsync()
    {
        try
        {
            // Any exception from the interop call is swallowed, so the polling loop carries on
            // whether or not the script ran.
            await InvokeAsync(() => JS.InvokeVoidAsync("npWaitForRestart").AsTask());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Resets the choice to 30 each time the dialog opens, so an earlier selection is not carried
    /// over.
    /// </summary>
    private void OpenPauseModal()
    {
        _selectedPausePeriod = 30;
        _showPauseModal = true;
    }

    private void ClosePauseModal()
    {
        _showPauseModal = false;

    }

    /// <summary>
    /// The dialog closes before the request, so it is gone even if the call fails. On success this
    /// method does not touch the shell; on failure the refresh brings the displayed badge back in
    /// line with the service.
    /// </summary>
    private async Task ApplyPauseAsync()
    {
        _showPauseModal = false;
        var result = _selectedPausePeriod == 0
            ? await AppService.StopFilterAsync()
            : await AppService.PauseFilterAsync(_selectedPausePeriod);
        if (!result.Succeeded)
        {
            await AppService.RefreshShellAsync(AppState.Shell.UserName);
        }
    }

    /// <summary>
    /// Same failure handling as `ApplyPauseAsync`: the shell is refreshed only when the service
    /// reports failure.
    /// </summary>
    private async Task ToggleStatusAsync()
    {
        var result = await AppService.ToggleStatusAsync();
        if (!result.Succeeded)
        {
            await AppService.RefreshShellAsync(AppState.Shell.UserName);
        }
    }

    /// <summary>
    /// Passes `period` straight to the service, without the 0 check that `ApplyPauseAsync` makes.
    /// </summary>
    private async Task PauseAsync(double period)
    {
        var result = await AppService.PauseFilterAsync(period);
        if (!result.Succeeded)
        {
            await AppService.RefreshShellAsync(AppState.Shell.UserName);
        }
    }

    private async Task ResumeAsync()
    {
        var result = await AppService.ResumeFilterAsync();
        if (!result.Succeeded)
        {
            await AppService.RefreshShellAsync(AppState.Shell.UserName);
        }
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so the re-render is dispatched. The task
    /// is discarded so the raiser does not wait for rendering.
    /// </summary>
    private void HandleStateChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribing keeps `AppState` from calling into a disposed component. Cancelling stops the
    /// polling loop at its next delay.
    /// </summary>
    public void Dispose()
    {
        AppState.Changed -= HandleStateChanged;
        _disposeCts.Cancel();
    }

    /// <summary>
    /// Sequence numbers are fixed per position because the renderer matches frames by them when
    /// diffing. Each helper opens a region, so its own numbering restarts at 0 without clashing
    /// with the caller.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-shell");
        builder.AddAttribute(2, ScopeId);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, ScopeId);
        BuildNavbar(builder, 5);
        BuildStatusBar(builder, 6);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "container");
        builder.AddAttribute(9, ScopeId);
        builder.OpenElement(10, "main");
        builder.AddAttribute(11, "role", "main");
        builder.AddAttribute(12, ScopeId);
        // The routed page's content goes here.
        builder.AddContent(13, Body);
        builder.CloseElement();
        builder.CloseElement();

        // The footer is emitted as one raw markup string, so `ScopeId` is spliced into its tags by
        // hand.
        builder.AddMarkupContent(14,
            $"<footer class=\"border-top footer text-muted\" {ScopeId}><div class=\"container\" {ScopeId}>\n" +
            $"            &copy; 2022-2026 ООО \"Пример\" - <a href=\"/account/privacy\" {ScopeId}>Лицензионное соглашение</a></div></footer>");
        // Closes the outer page div; the pause dialog and the error banner are rendered after it
        // as siblings.
        builder.CloseElement();

        if (_showPauseModal)
        {
            BuildPauseModal(builder, 15);
        }

        // Hidden by default. The framework's client script shows this element on an unhandled
        // error and wires the `reload` and `dismiss` classes.
        builder.AddMarkupContent(16,
            $"<div id=\"blazor-error-ui\" data-nosnippet style=\"display: none;\" {ScopeId}>\n" +
            "    Произошла непредвиденная ошибка.\n" +
            $"    <a href=\".\" class=\"reload\" {ScopeId}>Reload</a>\n" +
            $"    <span class=\"dismiss\" {ScopeId}>🗙</span></div>");
    }

    /// <summary>
    /// The logo and version items always render, but the navigation links appear only for an
    /// authenticated shell.
    /// </summary>
    private void BuildNavbar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "navbar navbar-light bg-white npl-navbar-thick");
        builder.AddAttribute(2, ScopeId);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container d-flex flex-row align-items-center flex-nowrap");
        builder.AddAttribute(5, ScopeId);
        builder.OpenElement(6, "ul");
        builder.AddAttribute(7, "class", "navbar-nav d-flex flex-row align-items-center mb-0 ps-0 w-100");
        builder.AddAttribute(8, "style", "display: flex !important; flex-direction: row !important; list-style: none !important;");
        builder.AddAttribute(9, ScopeId);

        builder.OpenElement(10, "li");
        builder.AddAttribute(11, "class", "me-auto");
        builder.AddAttribute(12, "style", "display: inline-block !important;");
        builder.AddAttribute(13, ScopeId);
        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "class", "navbar-brand npl-title");
        builder.AddAttribute(16, "href", "/");
        builder.AddAttribute(17, ScopeId);
        builder.OpenElement(18, "img");
        builder.AddAttribute(19, "src", LogoFileName);
        builder.AddAttribute(20, "title", "DraroVia.example");
        builder.AddAttribute(21, "alt", "DraroVia.example");
        builder.AddAttribute(22, ScopeId);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "li");
        builder.AddAttribute(24, "class", "me-auto text-nowrap");
        builder.AddAttribute(25, "style", "display: inline-block !important; margin-left: 2rem !important; margin-right: 2rem !important; vertical-align: bottom !important;");
        builder.AddAttribute(26, ScopeId);
        // Added as text, so any markup characters in the version string are escaped.
        builder.AddContent(27, AppState.Shell.VersionInfo);
        builder.CloseElement();

        if (AppState.Shell.IsAuthenticated)
        {
            // `NavLinkMatch.All` makes the root link active only on the root path; with prefix
            // matching it would be marked active on every page.
            AddNavItem(builder, 28, "display: inline-block !important; margin-left: auto !important; white-space: nowrap !important;", "/", "Настройки", true);
            // The label contains an HTML entity, which renders correctly only because `AddNavItem`
            // inserts labels as markup.
            AddNavItem(builder, 29, NavItemStyle, "/hosts", "Мои&nbsp;ресурсы");
            AddNavItem(builder, 30, NavItemStyle, "/licenses", "Лицензии");
            AddNavItem(builder, 31, NavItemStyle, "/journal", "Журнал");
            AddNavItem(builder, 32, NavItemStyle, "/account/logout", "Выход");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a `NavLink` component in a list item. `Match` is passed only when `matchAll` is true;
    /// otherwise `NavLink` keeps its default matching.
    /// </summary>
    private static void AddNavItem(RenderTreeBuilder builder, int sequence, string style, string href, string text, bool matchAll = false)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "style", style);
        builder.AddAttribute(2, ScopeId);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", NavLinkClass);
        builder.AddComponentParameter(5, "href", href);
        if (matchAll)
        {
            builder.AddComponentParameter(6, "Match", NavLinkMatch.All);
        }
        // Text is inserted as markup, so entities such as &nbsp; in the labels render as
        // characters. It must already be valid markup.
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, text)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The left block shows the license text and, when known, the user name; the right block holds
    /// the update and filter controls for authenticated users.
    /// </summary>
    private void BuildStatusBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "npl-navbar-colors npl-navbar-thin");
        builder.AddAttribute(2, ScopeId);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid d-flex flex-row align-items-center justify-content-between flex-nowrap");
        builder.AddAttribute(5, "style", "display: flex !important; flex-direction: row !important; min-height: 2rem;");
        builder.AddAttribute(6, ScopeId);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "flex: 1 1 auto; text-align: left;");
        builder.AddAttribute(9, ScopeId);
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "text-nowrap");
        builder.AddAttribute(12, ScopeId);
        builder.AddContent(13, AppState.Shell.LicenseInfo);
        builder.CloseElement();

        // The user label is shown only when the shell is authenticated and holds a non-blank name.
        if (AppState.Shell.IsAuthenticated && !string.IsNullOrWhiteSpace(AppState.Shell.UserName))
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "text-nowrap");
            builder.AddAttribute(16, ScopeId);
            // The prefix is markup so its spacing entities render, while the name below is added
            // as escaped text.
            builder.AddMarkupContent(17, "&nbsp;&nbsp;&nbsp;Пользователь: ");
            builder.OpenElement(18, "strong");
            builder.AddAttribute(19, ScopeId);
            builder.AddContent(20, AppState.Shell.UserName);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        if (AppState.Shell.IsAuthenticated)
        {
            BuildFilterControls(builder, 21);
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The update block appears only when `_update` is non-null and Supported. An Available update
    /// shows Install, an in-progress update shows no button, and any other state shows Check, with
    /// both buttons disabled while busy. The filter badge follows: Active offers the pause dialog,
    /// while the Paused and the off states both call `ResumeAsync`.
    /// </summary>
    private void BuildFilterControls(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "flex: 0 0 auto; text-align: right;");
        builder.AddAttribute(2, "class", "d-flex align-items-center");
        builder.AddAttribute(3, ScopeId);

        // The property pattern also rules out null, so `_update` is safe to read inside this
        // block.
        if (_update is { Supported: true })
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center text-nowrap me-4");
            builder.AddAttribute(6, ScopeId);

            // The getter is read once and the result reused for both the emptiness test and the
            // output.
            var message = UpdateMessage;
            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "me-2");
                builder.AddAttribute(9, ScopeId);
                builder.AddContent(10, message);
                builder.CloseElement();
            }

            if (_update.State == UpdateState.Available)
            {
                AddButton(builder, 11, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, InstallUpdateAsync), "Установить", _updateBusy);
            }
            else if (!IsUpdateInProgress)
            {
                AddButton(builder, 12, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, CheckForUpdatesAsync), "Проверить обновления", _updateBusy);
            }

            builder.CloseElement();
        }

        if (AppState.Shell.IsActive)
        {
            builder.AddMarkupContent(13, $"<span class=\"badge npl-badge-success me-2\" {ScopeId}>Включен</span>\n");
            AddButton(builder, 14, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, OpenPauseModal), "Выключить");
        }
        else if (AppState.Shell.IsPaused)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "badge npl-badge-warning me-2");
            builder.AddAttribute(17, ScopeId);
            // The paused badge shows the service's own status text instead of a fixed label.
            builder.AddContent(18, AppState.Shell.StatusText);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");
            AddButton(builder, 20, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync), "Включить");
        }
        else
        {
            builder.AddMarkupContent(21, $"<span class=\"badge npl-badge-secondary me-2\" {ScopeId}>Отключен</span>\n");
            AddButton(builder, 22, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync), "Включить");
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// `text` is inserted as markup, so it must already be valid markup. A false `disabled` value
    /// makes the renderer omit the attribute.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string text, bool disabled = false)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", onClick);
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddAttribute(5, ScopeId);
        builder.AddMarkupContent(6, text);
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// A click on the backdrop closes the dialog. The dialog's `onclick` stops propagation, so
    /// clicks inside it never reach the backdrop.
    /// </summary>
    private void BuildPauseModal(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "npl-modal-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePauseModal));
        builder.AddAttribute(3, ScopeId);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "npl-modal-dialog");
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, ScopeId);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "npl-modal-header");
        builder.AddAttribute(10, ScopeId);
        builder.AddMarkupContent(11, $"<h5 class=\"npl-modal-title\" {ScopeId}>Приостановка работы фильтра</h5>\n");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "npl-modal-close");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePauseModal));
        builder.AddAttribute(16, "aria-label", "Закрыть");
        builder.AddAttribute(17, ScopeId);
        builder.AddContent(18, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "npl-modal-body");
        builder.AddAttribute(21, ScopeId);
        builder.AddMarkupContent(22,
            $"<div class=\"mb-3 text-muted\" style=\"font-size: 0.95rem;\" {ScopeId}>\n" +
            "                    Выберите параметры приостановки или выключения фильтра:\n" +
            "                </div>\n");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "npl-modal-options");
        builder.AddAttribute(25, ScopeId);
        // The four option values feed `_selectedPausePeriod`: 30 and 60 are passed on as pause
        // lengths, -1 is also passed to `PauseFilterAsync`, and 0 switches `ApplyPauseAsync` to
        // `StopFilterAsync`.
        AddPauseOption(builder, 26, 30, "На 30 минут");
        AddPauseOption(builder, 27, 60, "На 1 час");
        AddPauseOption(builder, 28, -1, "До перезагрузки компьютера");
        AddPauseOption(builder, 29, 0, "Выключить (до включения)");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "npl-modal-footer");
        builder.AddAttribute(32, ScopeId);
        AddButton(builder, 33, ButtonClass, EventCallback.Factory.Create<MouseEventArgs>(this, ClosePauseModal), "Отмена");
        builder.AddMarkupContent(34, "\n");
        // Applies whichever option is currently stored in `_selectedPausePeriod`.
        AddButton(builder, 35, "btn npl-btn npl-btn-primary", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyPauseAsync), "Применить");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The `value` attribute is never read back; the `onchange` closure captures `period` and
    /// writes it to the field. The handler's re-render then recomputes `checked` for every radio.
    /// </summary>
    private void AddPauseOption(RenderTreeBuilder builder, int sequence, double period, string text)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "npl-modal-option");
        builder.AddAttribute(2, ScopeId);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "radio");
        builder.AddAttribute(5, "name", "pausePeriod");
        // Invariant formatting keeps values such as -1 free of locale-specific signs or
        // separators.
        builder.AddAttribute(6, "value", period.ToString(CultureInfo.InvariantCulture));
        // An exact comparison is sound here because the field only ever holds one of the same
        // literal option values.
        builder.AddAttribute(7, "checked", _selectedPausePeriod == period);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _selectedPausePeriod = period; }));
        builder.AddAttribute(9, ScopeId);
        builder.CloseElement();
        // The label text is inserted as markup inside a scoped span.
        builder.AddMarkupContent(10, $"\n<span {ScopeId}>{text}</span>");
        builder.CloseElement();

        builder.CloseRegion();
    }
}
