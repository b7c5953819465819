/*
 * Offers the user a new version. "Install" and "Skip" each send ConfirmUpdate to the service, with
 * Accept set to true or false, and close the window once the call returns. "Later" only closes the
 * window and sends nothing, so no answer is given for the offered version. Failed calls show a
 * message box and leave the window open for a retry.
 */
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxroTro.Services;
using MelbeTix;
using System.Windows;
using static MelbeTix.DraroViaGRPC;

namespace IxroTro.Forms;

public partial class UpdateWindow : Window
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger;

    public UpdateWindow(IServiceProvider serviceProvider, ILogger logger, string version)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;

        InitializeComponent();

        // The version string is shown as given, and it is used only in this text.
        TbInfo.Text = $"Доступна новая версия DraroVia {version}.\nУстановить обновление сейчас?";

        SourceInitialized += (_, _) => PositionNearTray();
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        Confirm(accept: true);
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        Confirm(accept: false);
    }

    /// <summary>
    /// The client comes from a new DI scope that is disposed at the end of the call. Close runs
    /// only if ConfirmUpdate did not throw.
    /// </summary>
    private void Confirm(bool accept)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var clientFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
            var client = clientFactory.CreateClient();

            client.ConfirmUpdate(new UpdateConfirmRequest { Accept = accept });

            Close();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "UpdateWindow: ошибка RPC");
            System.Windows.MessageBox.Show("Ошибка связи с сервисом DraroVia.", "DraroVia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UpdateWindow: непредвиденная ошибка");
            System.Windows.MessageBox.Show("Непредвиденная ошибка.", "DraroVia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PositionNearTray()
    {
        Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Arrange(new System.Windows.Rect(DesiredSize));

        var workArea = SystemParameters.WorkArea;
        // The window is placed 10 units inside the bottom-right corner of the work area, after
        // Measure and Arrange make its actual size known.
        Left = workArea.Right - ActualWidth - 10;
        Top = workArea.Bottom - ActualHeight - 10;
    }
}
