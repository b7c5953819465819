/*
 * Lets the user unblock one domain after confirming a password. The password is checked with gRPC
 * Login. The domain is then added to the default profile's white list, with an expiry chosen by
 * radio buttons, and the window closes. Errors are shown in message boxes and leave the window
 * open for another try. Each service call uses a client from a new DI scope, which is disposed
 * when the handler returns.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxroTro.Services;
using MelbeTix;
using static MelbeTix.DraroViaGRPC;
using System.Diagnostics;
using System.Windows;

namespace IxroTro.Forms;

public partial class UnblockRequestWindow : Window
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger;
    private readonly string _appUrl;
    private readonly string _domain;
    private readonly string _login;

    public UnblockRequestWindow(IServiceProvider serviceProvider, ILogger logger, string appUrl, string domain, string login = "")
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _appUrl = appUrl;
        _domain = domain;
        _login = login;

        InitializeComponent();
        // The domain shown is the same string later sent as the white-list URL.
        TbDomain.Text = domain;

        SourceInitialized += (_, _) => PositionNearTray();
    }

    private void PbPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the unblock handler, and the key is marked handled so it goes no further.
        if (e.Key == System.Windows.Input.Key.Return)
        {
            BtnUnblock_Click(sender, e);
            e.Handled = true;
        }
    }

    private void BtnUnblock_Click(object sender, RoutedEventArgs e)
    {
        var password = PbPassword.Password;

        // Unlike the tray window, an empty password produces a warning here instead of being
        // ignored.
        if (string.IsNullOrEmpty(password))
        {
            MessageBox.Show("Введите пароль для разблокировки.", "DraroVia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            PbPassword.Focus();
            return;
        }

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var clientFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = clientFactory.CreateClient();

            var result = client.Login(new LoginData { Login = _login, Password = password });
            // Any non-zero code stops the handler before the profile lookup, so nothing is added
            // to the list.
            if (result.Code != 0)
            {
                MessageBox.Show("Неверный пароль.", "DraroVia", MessageBoxButton.OK, MessageBoxImage.Warning);
                PbPassword.Clear();
                PbPassword.Focus();
                return;
            }

            // Вычисляем срок действия в Unix timestamp (секунды)
            long stopTime = 0;
            // StopTime is UTC seconds since the Unix epoch. The 30-minute option gives the current
            // value + 1800, and the one-hour option gives + 3600.
            if (Rb30Min.IsChecked == true)
                stopTime = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds();
            else if (Rb1Hour.IsChecked == true)
                stopTime = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            // RbForever — stopTime = 0 означает постоянное добавление

            // Добавляем домен в белый список
            var profileGuid = client.GetProfileDefault(new Empty()).GuidProfile;

            // Without a profile GUID the request cannot be addressed, so the window stays open and
            // nothing is sent.
            if (string.IsNullOrEmpty(profileGuid))
            {
                MessageBox.Show("Не удалось определить профиль.", "DraroVia", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // StartTime is always 0, and only StopTime varies with the chosen duration.
            client.AddURLToList(new ListUrlAdd
            {
                Profile = new ListUrlProfile { GuidProfile = profileGuid },
                UrlData = new ListURL
                {
                    EnumURL = EnumURL.UrlInWhiteList,
                    Url = _domain,
                    StartTime = 0,
                    StopTime = stopTime
                }
            });

            // The window closes only after AddURLToList returns without an exception.
            Close();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "UnblockRequestWindow: ошибка RPC");
            MessageBox.Show("Ошибка связи с сервисом DraroVia.", "DraroVia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UnblockRequestWindow: непредвиденная ошибка");
            MessageBox.Show("Непредвиденная ошибка.", "DraroVia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LnkForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://support.example/RestorePassword.aspx");
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // The URL is handed to the shell, which opens the default handler. Failures are
            // ignored.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    private void PositionNearTray()
    {
        Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Arrange(new System.Windows.Rect(DesiredSize));
        var workArea = SystemParameters.WorkArea;
        // The window is placed 10 units inside the bottom-right corner of the work area, as in the
        // other tray windows.
        Left = workArea.Right - ActualWidth - 10;
        Top = workArea.Bottom - ActualHeight - 10;
    }
}
