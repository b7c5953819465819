/*
 * A small window that shows the status text it is given and, when its button is clicked, asks the
 * service over gRPC to set the filter to active with period 0, then closes. The gRPC client comes
 * from a factory that is resolved in a new DI scope on each click. RPC failures and other
 * exceptions are logged and shown in a message box, and the window stays open. The window places
 * itself near the bottom-right corner of the desktop work area once its handle exists.
 */
using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using IxroTro.Services;
using MelbeTix;

namespace IxroTro.Forms
{
	public partial class EnableFilterWindow : Window
	{
		private readonly IServiceProvider _serviceProvider;
		private readonly ILogger _logger;

		public EnableFilterWindow(IServiceProvider serviceProvider, ILogger logger, string statusText)
		{
			_serviceProvider = serviceProvider;
			_logger = logger;
			InitializeComponent();
			TbInfo.Text = statusText;
			// Positioning waits for SourceInitialized so that the window has a handle before its
			// size and location are set.
			SourceInitialized += (_, _) => PositionNearTray();
		}

		private void BtnEnable_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The scope is disposed when the try block ends, so the factory and any scoped
				// services it produced do not outlive this click.
				using var scope = _serviceProvider.CreateScope();
				var grpcFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
				var client = grpcFactory.CreateClient();
				client.SetStatus(new StatusRequest
				{
					Status = (int)StatusFilter.Active,
					Period = 0
				});
				// The window closes only after SetStatus returns without throwing; on failure it
				// stays open for another attempt.
				Close();
			}
			catch (Grpc.Core.RpcException ex)
			{
				_logger.LogError(ex, "EnableFilterWindow: ошибка RPC");
				MessageBox.Show("Ошибка связи с сервисом DraroVia.", "DraroVia",
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "EnableFilterWindow: непредвиденная ошибка");
				MessageBox.Show("Непредвиденная ошибка.", "DraroVia",
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void PositionNearTray()
		{
			// Layout has not run yet at SourceInitialized, so Measure and Arrange are forced here
			// so that ActualWidth and ActualHeight reflect the content.
			Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
			Arrange(new System.Windows.Rect(DesiredSize));

			var work = SystemParameters.WorkArea;
			// WorkArea excludes the taskbar, so the window sits 10 units in from the right and
			// bottom edges of the usable desktop.
			Left = work.Right - ActualWidth - 10;
			Top = work.Bottom - ActualHeight - 10;
		}

		/// <summary>
		/// The int values, not the names, are sent as StatusRequest.Status, and ShellInfoModel
		/// reads status codes with the same numbers.
		/// </summary>
		private enum StatusFilter
		{
			Disable = 0,
			Active = 1,
			Stop = 2,
			Pause = 3,
		}
	}
}
