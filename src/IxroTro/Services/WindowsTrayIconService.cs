/*
 * Runs a hosted background service that owns a notification-area icon on its own STA thread and
 * opens the filter's windows from it. ExecuteAsync starts that thread and three background loops:
 * two wait on named system events (an open-UI request and an unblock request), and one polls the
 * filter status every 1.5 seconds over gRPC, checking update state every seventh pass. Work from
 * other threads reaches the UI thread through a hidden WinForms control, and methods that touch
 * the icon or windows re-post themselves with BeginInvoke when called off that thread. Each window
 * kind is kept in a field, so a repeated request reactivates the open window, and the field is
 * cleared when the window closes. Host stop, or an update reaching the installing state, disposes
 * the hook, icon and windows and ends both message loops.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelbeTix;
using IxroTro.Forms;

namespace IxroTro.Services;

/// <summary>
/// Lives for the host's lifetime. The UI thread started in ExecuteAsync owns every WinForms and WPF
/// object created here, and background loops only read status and post work to that thread.
/// </summary>
public sealed class WindowsTrayIconService : BackgroundService
{
    /// <summary>
    /// The Local prefix names the event in the current session's namespace, so only processes in
    /// the same logon session share it.
    /// </summary>
    private const string OpenUiEventName = @"Local\DraroViaOpenUI";
    /// <summary>
    /// Set by the constructor and cleared in DisposeNotifyIcon. The static entry points go through
    /// it and do nothing while it is null.
    /// </summary>
    private static WindowsTrayIconService? _instance;
    private readonly ILogger<WindowsTrayIconService> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Created on the tray thread in RunTray. Its handle is the target that BeginInvoke marshals
    /// onto, and its state (created, disposed, InvokeRequired) decides whether callers marshal or
    /// run inline.
    /// </summary>
    private System.Windows.Forms.Control? _syncControl;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private Icon? _activeIcon;
    private Icon? _pausedIcon;
    private Thread? _uiThread;
    private TrayStatusWindow? _statusWindow;
    private PauseFilterWindow? _pauseWindow;
    private EnableFilterWindow? _enableFilterWindow;
    private UnblockRequestWindow? _unblockWindow;
    private UpdateWindow? _updateWindow;
    private GlobalKeyboardHook? _keyboardHook;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Stays null until the first update poll, so the first state seen never counts as a change and
    /// never shows a balloon.
    /// </summary>
    private int? _lastUpdateState;
    /// <summary>
    /// Version already offered in the update window, so closing the window does not make it
    /// reappear on the next poll for the same version.
    /// </summary>
    private string? _promptedUpdateVersion;
    /// <summary>
    /// Makes sure StopApplication runs at most once, even if later polls keep reporting the
    /// installing state.
    /// </summary>
    private bool _exitingForUpdate;
    /// <summary>
    /// Written by whichever thread ran GetFilterStatus and read on the UI thread in
    /// HandleUpdateState, hence volatile.
    /// </summary>
    private volatile bool _isStealth;
    /// <summary>
    /// The Global prefix puts this event in the machine-wide namespace, so a process in another
    /// session can signal it.
    /// </summary>
    private const string UnblockEventName = @"Global\DraroViaUnblockRequest";
    /// <summary>
    /// With the 1.5 s delay, the update check runs every 7 polls, about every 10.5 s.
    /// </summary>
    private const int UpdatePollEvery = 7;
    private readonly string _appUrl;

    public WindowsTrayIconService(
        ILogger<WindowsTrayIconService> logger,
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        IHostApplicationLifetime lifetime)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _lifetime = lifetime;
        // Environment-style key first, then the generic key, then a fixed local default.
        var urls = configuration["ASPNETCORE_URLS"] ?? configuration["urls"] ?? "https://localhost:5001";
        _appUrl = urls.Split(';')[0].TrimEnd('/');
        // A later instance replaces an earlier one, and the static entry points always address the
        // latest.
        _instance = this;
    }

    public static void RequestUpdate()
    {
        // Callable from any thread. Before construction or after shutdown cleared _instance, the
        // call is ignored.
        _instance?.TriggerUpdate();
    }

    private void TriggerUpdate()
    {
        // Runs on the thread pool so the caller is not held by the gRPC round-trip.
        // GetFilterStatus marshals the icon change to the tray thread itself.
        Task.Run(() =>
        {
            try { GetFilterStatus(); } catch (Exception ex) { _logger.LogTrace(ex, "TriggerUpdate failed"); }
        });
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // WPF and WinForms both need an STA thread. Making it a background thread lets the process
        // exit without joining it.
        _uiThread = new Thread(() => RunTray(stoppingToken))
        {
            IsBackground = true,
            Name = "WindowsTrayIconThread"
        };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();

        // Both event loops block inside WaitHandle.WaitAny, so they get their own pool threads.
        // The token only stops them from starting if it is already cancelled.
        _ = Task.Run(() => WaitForOpenUiEvent(stoppingToken), stoppingToken);
        _ = Task.Run(() => WaitForUnblockEventAsync(stoppingToken), stoppingToken);
        // Not wrapped in Task.Run, so its first GetFilterStatus call runs on the calling thread
        // before ExecuteAsync returns. Later iterations continue after Task.Delay.
        _ = MonitorStealthAndStatusAsync(stoppingToken);

        // Nothing is awaited here. The work lives on the UI thread and the fire-and-forget tasks,
        // and all of them end through the stopping token.
        return Task.CompletedTask;
    }

    public static void OpenUi()
    {
        _instance?.TriggerOpenUi();
    }

    private void TriggerOpenUi()
    {
        try
        {
            // Before RunTray has created the handle, or after shutdown disposed it, the form is
            // opened directly on the caller's thread.
            if (_syncControl != null && _syncControl.IsHandleCreated && !_syncControl.IsDisposed)
            {
                _syncControl.BeginInvoke(new Action(OpenMainOrStatusForm));
            }
            else
            {
                OpenMainOrStatusForm();
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Failed to TriggerOpenUi");
        }
    }

    /// <summary>
    /// Serves an open-UI request that another process makes by setting the named event. Each
    /// wake-up opens or reactivates one window.
    /// </summary>
    private void WaitForOpenUiEvent(CancellationToken stoppingToken)
    {
        EventWaitHandle? openUiEvent = null;
        try
        {
            // Создаём event с DACL, разрешающим доступ всем (Everyone), чтобы его могли
            // открыть процессы, запущенные под другими учётными записями.
            var security = new EventWaitHandleSecurity();
            // World SID (Everyone)
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Full control for the world SID lets processes under other accounts open the event
            // and set it.
            security.AddAccessRule(new EventWaitHandleAccessRule(
                worldSid, 
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));
            // If an event with this name already exists, CreateEvent opens it and the supplied
            // security is not applied. The created-new flag is discarded.
            openUiEvent = EventWaitHandleAcl.Create(
                false,
                EventResetMode.AutoReset,
                OpenUiEventName,
                out _,
                security);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "WaitForOpenUiEvent: EventWaitHandleAcl.Create failed, falling back to new EventWaitHandle");
            try
            {
                // Retries with default security, which may limit which accounts can open the
                // event.
                openUiEvent = new EventWaitHandle(false, EventResetMode.AutoReset, OpenUiEventName);
            }
            catch (Exception innerEx)
            {
                _logger.LogError(innerEx, "WaitForOpenUiEvent: не удалось создать именованный event {EventName}", OpenUiEventName);
                // Without the event the loop never runs. The tray click and hotkey still open the
                // UI.
                return;
            }
        }

        try
        {
            // Bridges the cancellation token to a kernel wait handle, so one WaitAny wakes for
            // either a request or host stop.
            using (var cancelHandle = new ManualResetEventSlim(false))
            using (var reg = stoppingToken.Register(() => cancelHandle.Set()))
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Index 0 is the named event. Because it is auto-reset, each Set releases one
                    // wait, so one request opens the UI once.
                    var idx = WaitHandle.WaitAny(new WaitHandle[] { openUiEvent, cancelHandle.WaitHandle });
                    if (idx == 1) // cancelHandle signaled — shutdown
                        break;
                    // Cancellation can arrive between the wake-up and this check, and no window is
                    // opened during shutdown.
                    if (stoppingToken.IsCancellationRequested)
                        return;
                    TriggerOpenUi();
                }
            }
        }
        finally
        {
            openUiEvent?.Dispose();
        }
    }

    private async Task WaitForUnblockEventAsync(CancellationToken stoppingToken)
    {
        // Created with default security, unlike the open-UI event, and with no fallback. If
        // creation fails, unblock prompts are not available for this run.
        EventWaitHandle unblockEvent;
        try
        {
            unblockEvent = new EventWaitHandle(false, EventResetMode.AutoReset, UnblockEventName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WaitForUnblockEvent: не удалось создать именованный event");
            return;
        }

        try
        {
            using var cancelHandle = new ManualResetEventSlim(false);
            using var reg = stoppingToken.Register(() => cancelHandle.Set());

            while (!stoppingToken.IsCancellationRequested)
            {
                // Blocks this pool thread until the event is set or the host stops.
                int idx = WaitHandle.WaitAny(new WaitHandle[] { unblockEvent, cancelHandle.WaitHandle });
                if (idx == 1 || stoppingToken.IsCancellationRequested)
                    break;
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    var factory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
                    var client = factory.CreateClient();
                    // The event carries no data. The pending domain is fetched from the service on
                    // each signal.
                    var reply = client.GetPendingUnblockDomain(new Empty());
                    // A signal without a pending domain, or with an empty one, is ignored.
                    if (reply.HasPending && !string.IsNullOrEmpty(reply.Domain))
                    {
                        // Called from this pool thread. OpenUnblockRequestForm re-posts itself to
                        // the tray thread.
                        OpenUnblockRequestForm(reply.Domain);
                    }
                }
                catch (Exception ex)
                {
                    // A failed fetch drops this request but keeps the loop waiting for the next
                    // signal.
                    _logger.LogWarning(ex, "WaitForUnblockEvent: ошибка gRPC при получении домена");
                }
                await Task.Yield();
            }
        }
        finally
        {
            unblockEvent.Dispose();
        }
    }

    private async Task MonitorStealthAndStatusAsync(CancellationToken stoppingToken)
    {
        // Counts completed polls. It drives the update-check schedule below.
        int iteration = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                GetFilterStatus();
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Ошибка при фоновом обновлении статуса трея");
            }

            // Post-increment tests the old value, so updates are checked on polls 2, 9, 16 and so
            // on. The first check comes about 3 s after start.
            if (iteration++ % UpdatePollEvery == 2)
            {
                CheckUpdateState();
            }

            try
            {
                // Throws when the token is cancelled. The catch turns that into the loop's exit.
                await Task.Delay(1500, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void RunTray(CancellationToken stoppingToken)
    {
        // Hidden control used to marshal calls from background threads onto the tray thread via BeginInvoke.
        _syncControl = new System.Windows.Forms.Control();
        // Reading Handle creates the window on this thread and binds the control to it.
        // BeginInvoke from other threads then runs its delegates in this thread's message loop.
        _ = _syncControl.Handle; // force handle creation so BeginInvoke works from other threads

        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Looked up by manifest resource name. A missing resource yields null, not an
            // exception.
            using var activeStream = assembly.GetManifestResourceStream("IxroTro.app.ico");
            if (activeStream != null)
                _activeIcon = new Icon(activeStream);
            using var pausedStream = assembly.GetManifestResourceStream("IxroTro.unlock.ico");
            // Only the paused icon falls back to a loose file, resolved against the current
            // working directory.
            if (pausedStream != null)
                _pausedIcon = new Icon(pausedStream);
            else if (File.Exists("unlock.ico"))
                _pausedIcon = new Icon("unlock.ico");
        }
        catch (Exception ex)
        {
            // Either icon may stay null here. Every place that uses them falls back to another
            // icon.
            _logger.LogWarning(ex, "Не удалось загрузить встроенные иконки трея app.ico / unlock.ico");
        }

        // Starts visible with the active look. The first GetFilterStatus call below corrects the
        // icon, tooltip and stealth visibility.
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _activeIcon ?? SystemIcons.Application,
            Text = "DraroVia",
            Visible = true
        };

        // Mouse events
        _notifyIcon.Click += (_, e) =>
        {
            // Click supplies plain EventArgs, and the button is known only when the args are
            // MouseEventArgs. Other buttons do nothing.
            if (e is System.Windows.Forms.MouseEventArgs me)
            {
                if (me.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // left click → open main app or status window
                    OpenMainOrStatusForm();
                }
                else if (me.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    // right click → open filter control form
                    OpenFilterControlForm();
                }
            }
        };

        try
        {
            _keyboardHook = new GlobalKeyboardHook();
            // The handler posts through the sync control instead of calling directly, so the form
            // is always created on the tray thread, whatever thread the hook raises from.
            _keyboardHook.CtrlShiftNPressed += () =>
            {
                try
                {
                    _syncControl?.BeginInvoke(new Action(OpenMainOrStatusForm));
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "Failed to BeginInvoke OpenMainOrStatusForm");
                }
            };
        }
        catch (Exception ex)
        {
            // A failed hook leaves the tray working without the shortcut. Shutdown later skips the
            // null hook.
            _keyboardHook = null;
            _logger.LogWarning(ex, "Не удалось установить перехват Ctrl+Shift+N");
        }

        // On host stop gracefully shutdown message loop (exit tray thread).
        stoppingToken.Register(() =>
        {
            try
            {
                // The registration fires on whichever thread cancels the token. RequestUiShutdown
                // marshals to the tray thread when it can.
                RequestUiShutdown();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при завершении UI трея");
            }
        });

        // WPF Application is required for WPF windows (TrayStatusWindow etc) в этом потоке.
        // ShutdownMode.OnExplicitShutdown: закрытие окон WPF не должно завершать Application.
        if (System.Windows.Application.Current == null)
        {
            // Only one WPF Application may exist per AppDomain, hence the check. Once created it
            // becomes Application.Current, which keeps it reachable after this block.
            var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            GC.KeepAlive(app);
        }

        // Read current filtering status and update the tray icon.
        GetFilterStatus();

        // Element 0 is the executable path. It takes part in the match but cannot equal either
        // flag.
        var args = Environment.GetCommandLineArgs();
        bool hasBackgroundArg = args.Any(a => 
            string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase) || 
            string.Equals(a, "-start", StringComparison.OrdinalIgnoreCase));
        // Without a background flag, a window opens at start-up. The posted call waits in the
        // queue until Application.Run below starts pumping.
        if (!hasBackgroundArg)
        {
            try
            {
                _syncControl?.BeginInvoke(new Action(OpenMainOrStatusForm));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Failed to BeginInvoke initial OpenMainOrStatusForm");
            }
        }

        // Runs a message loop with no main form. It serves the tray icon, the posted delegates and
        // the WPF windows until ShutdownOnUiThread calls ExitThread.
        System.Windows.Forms.Application.Run();
    }

    private void OpenMainOrStatusForm()
    {
        // An empty login, including the empty string returned after a gRPC failure, sends the user
        // to the browser app instead of the status window.
        var login = GetSavedLogin();
        if (string.IsNullOrWhiteSpace(login))
        {
            OpenMainApp();
        }
        else
        {
            OpenStatusForm(login);
        }
    }

    /// <summary>
    /// Values mirror the integer status in the gRPC reply. The reply is cast without validation, so
    /// an unknown value goes down the non-active, non-pause branches.
    /// </summary>
    private enum StatusFilter
    {
        Disable = 0,
        Active = 1,
        Stop = 2,
        Pause = 3,
    }

    /// <summary>
    /// Values mirror the integer update state from the service. States without a case below only
    /// close an open update window.
    /// </summary>
    private enum UpdateState
    {
        Cancelled = 0,
        Confirmation = 1,
        Downloading = 2,
        Downloaded = 3,
        DownloadError = 4,
        Error = 5,
        Installing = 6,
    }

    private void OpenFilterControlForm()
    {
        // Also refreshes the icon. If the service is unreachable the fallback reports Active, so
        // the pause window is offered.
        var (status, period, _) = GetFilterStatus();
        if (status == StatusFilter.Active)
        {
            OpenPauseFilterForm();
        }
        else
        {
            OpenEnableFilterForm(status, period);
        }
    }

    private (StatusFilter status, double period, bool isStealth) GetFilterStatus()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var factory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = factory.CreateClient();
            var reply = client.GetStatus(new Empty());
            var status = (StatusFilter)reply.Status;
            var period = reply.Period;
            var isStealth = reply.StealthMode;
            // Cached for HandleUpdateState, which will not open the update prompt while stealth
            // mode is on.
            _isStealth = isStealth;
            UpdateTrayState(status, period, isStealth);
            return (status, period, isStealth);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить текущий статус фильтра");
            // On failure the icon and tooltip keep their last state, because UpdateTrayState is
            // not reached.
            return (StatusFilter.Active, 0, false); // fallback for safety
        }
    }

    private void UpdateTrayState(StatusFilter status, double period, bool isStealth)
    {
        // Polls can run before RunTray has created the icon. Those results are dropped and the
        // next poll catches up.
        if (_notifyIcon == null) return;

        // Off the tray thread, the call re-posts itself and returns. Without a usable control it
        // updates inline on the current thread.
        if (_syncControl != null && _syncControl.IsHandleCreated && !_syncControl.IsDisposed && _syncControl.InvokeRequired)
        {
            try
            {
                _syncControl.BeginInvoke(new Action(() => UpdateTrayState(status, period, isStealth)));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Failed to BeginInvoke UpdateTrayState");
            }
            return;
        }

        try
        {
            // In stealth mode the tray icon is hidden.
            if (isStealth)
            {
                if (_notifyIcon.Visible)
                    _notifyIcon.Visible = false;
                return;
            }

            if (!_notifyIcon.Visible)
                _notifyIcon.Visible = true;

            // Any non-active status shows the paused icon, falling back to the active icon and
            // then the system icon.
            var icon = status == StatusFilter.Active
                ? _activeIcon ?? SystemIcons.Application
                : _pausedIcon ?? _activeIcon ?? SystemIcons.Application;
            if (_notifyIcon.Icon != icon)
                _notifyIcon.Icon = icon;

            string text;
            if (status == StatusFilter.Active)
            {
                text = "DraroVia: Фильтрация активна";
            }
            else if (status == StatusFilter.Pause)
            {
                // Period is taken as minutes remaining. Minus one means paused until reboot, and
                // any other non-positive value gives the generic text.
                if (period > 0)
                {
                    // The end time is recomputed from the current time on each poll. At 23:30 with
                    // a period of 90 the end is 01:00 next day, so the date is added.
                    var until = DateTime.Now.AddMinutes(period);
                    var untilText = until.Date > DateTime.Today ? until.ToString("dd.MM HH:mm") : until.ToString("HH:mm");
                    text = "DraroVia: Приостановлен до " + untilText;
                }
                else if (Math.Abs(period - (-1)) < 0.0001)
                {
                    text = "DraroVia: Приостановлен до перезагрузки";
                }
                else
                {
                    text = "DraroVia: Приостановлен";
                }
            }
            else
            {
                text = "DraroVia: Фильтр выключен";
            }

            // NotifyIcon.Text is limited to 63 characters.
            if (text.Length > 63)
                text = text.Substring(0, 63);
            _notifyIcon.Text = text;
        }
        catch { }
    }

    private void OpenPauseFilterForm()
    {
        // A visible window is brought forward instead of opening a second one.
        if (_pauseWindow != null && _pauseWindow.IsVisible)
        {
            _pauseWindow.Activate();
            return;
        }

        try
        {
            var login = GetSavedLogin();
            // The login is fetched again here, which is one more gRPC call, not the value read
            // when the click was routed.
            _pauseWindow = new PauseFilterWindow(_serviceProvider, _logger, _appUrl, login);

            // Lets a WPF window receive keyboard input while the thread runs the WinForms message
            // loop.
            ElementHost.EnableModelessKeyboardInterop(_pauseWindow);

            _pauseWindow.Closed += (_, _) =>
            {
                _pauseWindow = null;
                // The user may have paused the filter in this window, so the status is re-read and
                // the icon refreshed.
                GetFilterStatus(); // refresh tooltip/icon
            };

            _pauseWindow.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть окно приостановки фильтра");
        }
    }

    private void OpenEnableFilterForm(StatusFilter status, double period)
    {
        if (_enableFilterWindow != null && _enableFilterWindow.IsVisible)
        {
            _enableFilterWindow.Activate();
            return;
        }

        string message;
        if (status == StatusFilter.Pause)
        {
            if (period > 0)
            {
                // Rounds up, so 0.2 remaining minutes shows as 1 and a running pause never
                // displays 0.
                int minutes = (int)Math.Ceiling(period);
                message = $"Работа фильтра приостановлена.\nДо возобновления осталось: {minutes} мин.";
            }
            else if (Math.Abs(period - (-1)) < 0.0001)
            {
                message = "Работа фильтра приостановлена до перезагрузки ОС.";
            }
            else
            {
                message = "Работа фильтра приостановлена.";
            }
        }
        else
        {
            message = "Фильтр выключен.";
        }

        try
        {
            // Created on the tray thread, since this path is only reached from the tray click.
            _enableFilterWindow = new EnableFilterWindow(_serviceProvider, _logger, message);

            ElementHost.EnableModelessKeyboardInterop(_enableFilterWindow);

            _enableFilterWindow.Closed += (_, _) =>
            {
                _enableFilterWindow = null;
                // The filter may have been re-enabled here, so the icon and tooltip are refreshed
                // after close.
                GetFilterStatus();
            };

            _enableFilterWindow.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть окно включения фильтра");
        }
    }

    private void OpenStatusForm(string login)
    {
        if (_statusWindow != null && _statusWindow.IsVisible)
        {
            // Setting Topmost briefly and then clearing it brings an existing window in front of
            // other applications without keeping it pinned.
            _statusWindow.Topmost = true;
            _statusWindow.Activate();
            _statusWindow.Focus();
            _statusWindow.Topmost = false;
            return;
        }

        try
        {
            _statusWindow = new TrayStatusWindow(_serviceProvider, _logger, _appUrl, login);
            ElementHost.EnableModelessKeyboardInterop(_statusWindow);
            // Clearing the field lets the next request build a fresh window.
            _statusWindow.Closed += (_, _) => _statusWindow = null;

            _statusWindow.Topmost = true;
            _statusWindow.Show();
            _statusWindow.Activate();
            _statusWindow.Focus();
            _statusWindow.Topmost = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть окно статуса из иконки трея");
        }
    }

    private string GetSavedLogin()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var factory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = factory.CreateClient();
            var reply = client.GetSavedLogin(new Empty());
            // Any gRPC failure yields an empty string, which callers treat as not logged in.
            return reply.Login;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить сохранённый логин из сервиса");
            return string.Empty;
        }
    }

    private void OpenUnblockRequestForm(string domain)
    {
        // Reached from the unblock loop's pool thread, so the call re-posts itself to the tray
        // thread.
        if (_syncControl != null && _syncControl.IsHandleCreated && !_syncControl.IsDisposed && _syncControl.InvokeRequired)
        {
            try
            {
                _syncControl.BeginInvoke(new Action(() => OpenUnblockRequestForm(domain)));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Failed to BeginInvoke OpenUnblockRequestForm");
            }
            return;
        }

        // While an unblock window is visible, a newly reported domain is not shown. The open
        // window is only activated.
        if (_unblockWindow != null && _unblockWindow.IsVisible)
        {
            _unblockWindow.Activate();
            return;
        }
        try
        {
            var login = GetSavedLogin();
            _unblockWindow = new UnblockRequestWindow(_serviceProvider, _logger, _appUrl, domain, login);
            ElementHost.EnableModelessKeyboardInterop(_unblockWindow);
            _unblockWindow.Closed += (_, _) => _unblockWindow = null;
            _unblockWindow.Show();
            _unblockWindow.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть окно разблокировки");
        }
    }

    private void CheckUpdateState()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var factory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = factory.CreateClient();
            var reply = client.GetUpdateStatus(new Empty());
            // Nothing is done when the service does not support updates, so _lastUpdateState keeps
            // its old value.
            if (!reply.Supported)
                return;
            HandleUpdateState(reply.State, reply.Version);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Не удалось получить состояние автообновления");
        }
    }

    private void HandleUpdateState(int stateValue, string version)
    {
        if (_syncControl != null && _syncControl.IsHandleCreated && !_syncControl.IsDisposed && _syncControl.InvokeRequired)
        {
            try
            {
                _syncControl.BeginInvoke(new Action(() => HandleUpdateState(stateValue, version)));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Failed to BeginInvoke HandleUpdateState");
            }
            return;
        }

        var state = (UpdateState)stateValue;
        // Counts as a change only when a previous state exists and differs. Downloading then
        // Downloading shows nothing, while Downloading then DownloadError shows one balloon.
        bool changed = _lastUpdateState.HasValue && _lastUpdateState.Value != stateValue;
        _lastUpdateState = stateValue;

        // Any state other than Confirmation closes the prompt. Its Closed handler clears the field
        // before the switch below reads it.
        if (state != UpdateState.Confirmation && _updateWindow != null)
        {
            _updateWindow.Close();
        }

        switch (state)
        {
            case UpdateState.Confirmation:
                // The prompt appears once per version, only outside stealth mode, and only when no
                // prompt is open.
                if (!_isStealth && _updateWindow == null && _promptedUpdateVersion != version)
                {
                    _promptedUpdateVersion = version;
                    OpenUpdateForm(version);
                }
                break;
            case UpdateState.Downloading:
                if (changed)
                    ShowBalloon("Загружается обновление DraroVia " + version, System.Windows.Forms.ToolTipIcon.Info);
                break;
            case UpdateState.DownloadError:
                if (changed)
                    ShowBalloon("Не удалось загрузить обновление DraroVia", System.Windows.Forms.ToolTipIcon.Error);
                break;
            case UpdateState.Error:
                if (changed)
                    ShowBalloon("Не удалось установить обновление DraroVia", System.Windows.Forms.ToolTipIcon.Error);
                break;
            case UpdateState.Installing:
                // StopApplication cancels the stopping token, which runs the UI shutdown through
                // the registration in RunTray.
                if (!_exitingForUpdate)
                {
                    _exitingForUpdate = true;
                    ShowBalloon("Устанавливается обновление DraroVia " + version, System.Windows.Forms.ToolTipIcon.Info);
                    _logger.LogInformation("Установка обновления {Version}: завершение jalmedex", version);
                    _lifetime.StopApplication();
                }
                break;
        }
    }

    private void ShowBalloon(string text, System.Windows.Forms.ToolTipIcon icon)
    {
        try
        {
            // In stealth mode the icon is hidden, so no balloon is shown. After shutdown the icon
            // is null and balloons are skipped as well.
            if (_notifyIcon != null && _notifyIcon.Visible)
            {
                // 5000 ms is the timeout requested for the balloon.
                _notifyIcon.ShowBalloonTip(5000, "DraroVia", text, icon);
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Failed to show balloon");
        }
    }

    private void OpenUpdateForm(string version)
    {
        try
        {
            // Reached only through HandleUpdateState, which has already moved onto the tray
            // thread.
            _updateWindow = new UpdateWindow(_serviceProvider, _logger, version);
            ElementHost.EnableModelessKeyboardInterop(_updateWindow);
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.Show();
            _updateWindow.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть окно обновления");
        }
    }

    private void RequestUiShutdown()
    {
        // Dispose the window and exit message loops in the UI thread when shutting down the host.
        if (_syncControl != null && _syncControl.IsHandleCreated && !_syncControl.IsDisposed && _syncControl.InvokeRequired)
        {
            try
            {
                // Returns only once the post succeeds. A throw falls through to running the
                // shutdown on this thread.
                _syncControl.BeginInvoke(new Action(ShutdownOnUiThread));
                return;
            }
            catch
            {
                // Control may already be unavailable; shut down on the calling thread instead.
            }
        }

        // Runs here when already on the tray thread, when no usable control exists, or when
        // posting failed.
        ShutdownOnUiThread();
    }

    private void ShutdownOnUiThread()
    {
        // The hook and icon go first, then the windows, and last the WPF and WinForms loops that
        // serve them.
        _keyboardHook?.Dispose();
        _keyboardHook = null;
        DisposeNotifyIcon();
        _statusWindow?.Close();
        _pauseWindow?.Close();
        _enableFilterWindow?.Close();
        _unblockWindow?.Close();
        _updateWindow?.Close();
        
        var app = System.Windows.Application.Current;
        // Application.Shutdown is skipped if the dispatcher is already shutting down.
        if (app != null && !app.Dispatcher.HasShutdownStarted)
        {
            app.Shutdown();
        }
        // Ends the Application.Run loop in RunTray, which lets the tray thread finish.
        System.Windows.Forms.Application.ExitThread();
    }

    private void DisposeNotifyIcon()
    {
        // Clearing the static reference makes RequestUpdate and OpenUi no-ops from now on.
        if (_instance == this)
        {
            _instance = null;
        }
        if (_syncControl != null)
        {
            // Disposing the control also makes the marshalling checks elsewhere fail, so later
            // calls run inline or return.
            try { _syncControl.Dispose(); } catch { }
            _syncControl = null;
        }

        // Without an icon there are no icons to release either, since both were created in the
        // same pass.
        if (_notifyIcon == null) return;

        // Hiding before Dispose removes the icon from the notification area right away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _notifyIcon = null;

        _activeIcon?.Dispose();
        _activeIcon = null;
        _pausedIcon?.Dispose();
        _pausedIcon = null;
    }

    private void OpenMainApp()
    {
        try
        {
            // Приоритет: --app= режим (окно без вкладок/адресной строки). 
            // Порядок: Edge, затем Chrome.
            bool started = TryOpenAsAppWindow(_appUrl, "msedge.exe")
                        || TryOpenAsAppWindow(_appUrl, "chrome.exe");

            // Иначе открыть адрес в браузере по умолчанию.
            if (!started)
            {
                // Falls back to the shell's default handler for the URL, usually the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _appUrl,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть главное приложение");
        }
    }

    /// <summary>
    /// Returns true as soon as the start call does not throw. A browser that is not installed
    /// throws and gives false, so the next option is tried.
    /// </summary>
    private static bool TryOpenAsAppWindow(string url, string browserExecutable)
    {
        try
        {
            // Encoding double quotes keeps the URL inside the quoted --app argument, so it cannot
            // split into extra command-line arguments.
            var safeUrl = url.Replace("\"", "%22");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = browserExecutable,
                Arguments = $"--new-window --app=\"{safeUrl}\"",
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop the UI message loop at shutdown so the process does not wait for the tray thread.
        RequestUiShutdown();
        // base.StopAsync cancels the stopping token, which also fires the shutdown callback
        // registered in RunTray.
        return base.StopAsync(cancellationToken);
    }
}
