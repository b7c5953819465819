/*
 * Shows a small window near the tray with the service version and the default profile's blocked
 * and allowed sections, and asks for a password. Status is read once in the constructor through a
 * scoped gRPC client, and each panel is rebuilt from the chosen profile's data. When the password
 * is entered, Login is called with the stored login. If it succeeds, a token from
 * PendingLoginStore is put into a login-handler URL. That URL is opened in a browser app window,
 * with the shell as fallback, and the window then closes.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxroTro.Services;
using MelbeTix;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static MelbeTix.DraroViaGRPC;

namespace IxroTro.Forms;

public partial class TrayStatusWindow : Window
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger;
    private readonly string _appUrl;
    private readonly string _login;

    /// <summary>
    /// An empty login is passed to Login as is. appUrl is used as the base of every web address the
    /// window opens.
    /// </summary>
    public TrayStatusWindow(IServiceProvider serviceProvider, ILogger logger, string appUrl, string login = "")
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _appUrl = appUrl;
        _login = login;

        InitializeComponent();

        // SourceInitialized fires before the window is first shown, so placing it here avoids a
        // visible jump from the default position.
        SourceInitialized += (_, _) =>
        {
            PositionNearTray();
            // Фокус на поле пароля при первом показе окна
            PbPassword.Focus();
        };

        // Activated fires each time the window regains focus, so the cursor is put back in the
        // password box after any switch away.
        Activated += (_, _) =>
        {
            PbPassword.Focus();
        };

        TrySetLogo();
        LoadStatus();
    }

    private void TrySetLogo()
    {
        // The logo comes from a pack URI into the application's resources. If it cannot be loaded,
        // the image is simply left empty.
        try
        {
            var logoUri = new Uri("pack://application:,,,/draroviaprologo.jpg", UriKind.Absolute);
            ImgLogo.Source = new BitmapImage(logoUri);
        }
        catch { /* логотип не критичен */ }
    }

    private void LoadStatus()
    {
        // A fresh DI scope supplies the client factory. The scope and the scoped services it
        // created are disposed when the method returns.
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var clientFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = clientFactory.CreateClient();

            // Версия
            try
            {
                var versionReply = client.GetVersionDraroVia(new Empty());
                TbVersion.Text = versionReply.Version;
            }
            catch { /* версия не критична */ }

            // Профили
            try
            {
                var defaultProfile = client.GetProfileDefault(new Empty());
                var profilesReply = client.GetProfiles(new Empty());

                // The default profile is picked by matching GUIDs, and if none matches the first
                // profile is used. With no profiles at all, the fields and panels stay as defined
                // in XAML.
                var profile = profilesReply.Profiles.FirstOrDefault(p => p.Data.GuidProfile == defaultProfile.GuidProfile)
                              ?? profilesReply.Profiles.FirstOrDefault();

                if (profile != null)
                {
                    TbProfile.Text = profile.Name;
                    BuildForbiddenSection(profile);
                    BuildAllowedSection(profile);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TrayStatusWindow: не удалось загрузить профиль");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TrayStatusWindow: не удалось создать gRPC scope");
        }
    }

    // =========================================================================
    // Строим блокируемые разделы
    // =========================================================================
    private void BuildForbiddenSection(Profile profile)
    {
        // Clearing first makes the method rebuild the panel from scratch rather than append to
        // earlier rows.
        PanelForbidden.Children.Clear();

        var data = profile.Data;

        // Реестр РосКомНадзора
        if (data.RosReestr)
            AddSimpleRow(PanelForbidden, "Единый реестр (ст.15 фз-149)");

        // Федеральный список
        if (data.Federal)
            AddSimpleRow(PanelForbidden, "Федеральный список экстремистских материалов");

        // Запрещённые категории
        var blockedCategories = data.Illegal?.Categories.Where(c => c.Block).Select(c => c.Name).ToList() ?? [];
        if (blockedCategories.Count > 0)
            AddCategoryRow(PanelForbidden, "Сайты с потенциально опасным содержимым:", blockedCategories);

        var blockedEducational = data.NonEducational?.Categories.Where(c => c.Block).Select(c => c.Name).ToList() ?? [];
        if (blockedEducational.Count > 0)
            AddCategoryRow(PanelForbidden, "Сайты, несовместимые с задачами образования:", blockedEducational);
    }

    // =========================================================================
    // Строим разрешённые разделы
    // =========================================================================
    private void BuildAllowedSection(Profile profile)
    {
        PanelAllowed.Children.Clear();

        var data = profile.Data;
                        
        // The row is added when Uncategory is false.
        if (!data.Uncategory)
            AddSimpleRow(PanelAllowed, "Все сайты, кроме запрещённых");

        // Here the filter is inverted: a category with Block false is listed as allowed.
        var social = data.Social?.Categories.Where(c => !c.Block).Select(c => c.Name).ToList() ?? [];
        if (social.Count > 0)
            AddCategoryRow(PanelAllowed, "Общение:", social);

        var other = data.Other?.Categories.Where(c => !c.Block).Select(c => c.Name).ToList() ?? [];
        if (other.Count > 0)
            AddCategoryRow(PanelAllowed, "Скачивание файлов:", other);
    }

    // =========================================================================
    // Вспомогательные методы построения строк
    // =========================================================================

    private static void AddSimpleRow(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Brushes.Black,
            Margin = new Thickness(0, 1, 0, 1)
        });
    }

    /// <summary>
    /// Adds one text block with a black title and a gray comma-joined list of names.
    /// </summary>
    private static void AddCategoryRow(StackPanel panel, string title, List<string> items)
    {
        var itemsText = string.Join(", ", items);        
        // Long lists are cut to 67 characters plus "...", 70 in total. An 85-character join
        // becomes its first 67 characters and the dots, while "Chat, Mail" (10 characters) is kept
        // whole.
        if (itemsText.Length > 70) itemsText = itemsText[..67] + "...";

        var tb = new TextBlock { Margin = new Thickness(0, 1, 0, 1) };
        tb.Inlines.Add(new Run(title + "  ") { Foreground = Brushes.Black });
        tb.Inlines.Add(new Run(itemsText) { Foreground = Brushes.Gray });

        panel.Children.Add(tb);
    }

    // =========================================================================
    // Обработчики событий
    // =========================================================================
    private void PbPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the same path as the OK button, and marking the event handled stops the key
        // from being processed further.
        if (e.Key == System.Windows.Input.Key.Return)
        {
            BtnOk_Click(sender, e);
            e.Handled = true;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var password = PbPassword.Password;
        // An empty password is ignored silently, with no message and no service call.
        if (string.IsNullOrEmpty(password))
            return;

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var clientFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = clientFactory.CreateClient();

            var result = client.Login(new LoginData { Login = _login, Password = password });

            // Login reports success as code 0. Any other code is treated as a wrong password, and
            // the box is cleared for a retry.
            if (result.Code == 0) // success
            {
                // Создаём токен входа для открытия веб-интерфейса.
                var pendingLoginStore = scope.ServiceProvider.GetRequiredService<PendingLoginStore>();
                // The token is created with the same login that was checked. It is then passed to
                // OpenMainApp, which embeds it in the URL.
                var loginToken = pendingLoginStore.CreateToken(_login);
                OpenMainApp(loginToken);
            }
            else
            {
                ShowError("Неверный пароль.");
                PbPassword.Clear();
                PbPassword.Focus();
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "TrayStatusWindow: ошибка RPC при логине");
            ShowError("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TrayStatusWindow: ошибка при логине");
            ShowError("Непредвиденная ошибка.");
        }
    }

    private void ShowError(string message)
    {
        TbStatus.Text = message;
        TbStatus.Visibility = Visibility.Visible;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void LnkForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://support.example/RestorePassword.aspx");
    }

    /// <summary>
    /// With no token, the bare app URL is opened.
    /// </summary>
    private void OpenMainApp(string? loginToken = null)
    {
        var url = _appUrl;

        if (!string.IsNullOrWhiteSpace(loginToken))
        {
            var returnUrl = Uri.EscapeDataString("/");
            // Both values are percent-encoded. For example, returnUrl "/" becomes "%2F", giving
            // base + "/account/login-handler?token=...&returnUrl=%2F".
            url = $"{_appUrl}/account/login-handler?token={Uri.EscapeDataString(loginToken)}&returnUrl={returnUrl}";
        }

        OpenUrl(url);
        // The window closes right after the launch attempt, even if no browser could be started,
        // because OpenUrl swallows every error.
        Close();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Пробуем открыть упрощённый интерфейс в режиме --app (без фона, без вкладок).
            // Фоллбэк — стандартный процесс открытия ссылки.
            var openedAsAppWindow =
                TryOpenAsAppWindow(url, "msedge.exe") ||
                TryOpenAsAppWindow(url, "chrome.exe");

            if (!openedAsAppWindow)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
        catch { /* не критично */ }
    }

    /// <summary>Открывает url в отдельном окне браузера (--app), если браузер запускается.</summary>
    private static bool TryOpenAsAppWindow(string url, string browserExecutable)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = browserExecutable,
                Arguments = $"--new-window --app=\"{url}\"",
                UseShellExecute = true
            });
            // Success means only that Process.Start did not throw. The browser may still fail
            // after launch. A missing executable throws and gives false.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // =========================================================================
    // Позиционирование окна в правом нижнем углу (у трея)
    // =========================================================================
    private void PositionNearTray()
    {
        // Measure ограничений на Infinity — получаем желаемый размер
        Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measure with infinite bounds and then Arrange make ActualWidth and ActualHeight valid
        // before the window is shown.
        Arrange(new System.Windows.Rect(DesiredSize));

        var workArea = SystemParameters.WorkArea;
        // The window sits 10 units inside the work area's bottom-right corner. For a 1920×1040
        // work area and a 300×400 window, Left = 1610 and Top = 630.
        Left = workArea.Right - ActualWidth - 10;
        Top = workArea.Bottom - ActualHeight - 10;
    }
}
