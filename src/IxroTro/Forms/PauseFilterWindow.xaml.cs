/*
 * Pauses or stops the filter after checking the user's password again. On OK, or Enter in the
 * password box, it logs in over gRPC with the stored login and the typed password, maps the
 * checked radio button to a status and period, sends them with SetStatus and closes. A non-zero
 * login code keeps the window open with an inline error and a cleared password field. RPC and
 * other exceptions are logged and shown in the same inline status text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using IxroTro.Services;
using MelbeTix;

namespace IxroTro.Forms
{
	public partial class PauseFilterWindow : Window
	{
		private readonly IServiceProvider _serviceProvider;
		private readonly ILogger _logger;
		private readonly string _appUrl;
		/// <summary>
		/// This is an empty string when the caller passes no login, and it is sent as it stands in
		/// LoginData.
		/// </summary>
		private readonly string _login;

		public PauseFilterWindow(IServiceProvider serviceProvider, ILogger logger, string appUrl, string login = "")
		{
			_serviceProvider = serviceProvider;
			_logger = logger;
			_appUrl = appUrl;
			_login = login;
			InitializeComponent();
			SourceInitialized += (_, _) => PositionNearTray();
		}

		private void PbPassword_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter reuses the OK handler, so the key and the button follow the same path;
				// marking the event handled stops it from routing further.
				BtnOk_Click(sender, e);
				e.Handled = true;
			}
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			var password = PbPassword.Password;
			// An empty password is ignored silently: no request is made and no error is shown.
			if (string.IsNullOrEmpty(password))
				return;

			try
			{
				using var scope = _serviceProvider.CreateScope();
				var grpcFactory = scope.ServiceProvider.GetRequiredService<DraroViaGrpcClientFactory>();
				var client = grpcFactory.CreateClient();
				var loginResult = client.Login(new LoginData { Login = _login, Password = password });
				// Any non-zero code is treated as a wrong password, and the field is cleared and
				// refocused so the user can retype it.
				if (loginResult.Code != 0)
				{
					ShowError("Неверный пароль.");
					PbPassword.Clear();
					PbPassword.Focus();
					return;
				}

				// Status starts as Pause with period 0, and these values are sent if no radio
				// button is checked.
				var status = StatusFilter.Pause;
				double period = 0;
				if (Rb30Min.IsChecked == true)
				{
					status = StatusFilter.Pause;
					// The half-hour choice sends 30 and the one-hour choice sends 60, in the same
					// unit; the until-reboot choice sends -1.
					period = 30;
				}
				else if (Rb1Hour.IsChecked == true)
				{
					status = StatusFilter.Pause;
					period = 60;
				}
				else if (RbUntilReboot.IsChecked == true)
				{
					status = StatusFilter.Pause;
					period = -1;
				}
				else if (RbUntilUser.IsChecked == true)
				{
					// This choice switches to Stop instead of Pause, with period 0.
					status = StatusFilter.Stop;
					period = 0;
				}
				client.SetStatus(new StatusRequest
				{
					Status = (int)status,
					Period = period
				});
				// This line is reached only when both Login and SetStatus returned without
				// throwing.
				Close();
			}
			catch (Grpc.Core.RpcException ex)
			{
				_logger.LogError(ex, "PauseFilterWindow: ошибка RPC");
				ShowError("Ошибка связи с сервисом DraroVia.");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "PauseFilterWindow: непредвиденная ошибка");
				ShowError("Непредвиденная ошибка.");
			}
		}

		private void LnkForgotPassword_Click(object sender, RoutedEventArgs e)
		{
			OpenUrl("https://account.example/RestorePassword.aspx");
		}

		private void ShowError(string message)
		{
			TbStatus.Text = message;
			TbStatus.Visibility = Visibility.Visible;
		}

		private static void OpenUrl(string url)
		{
			try
			{
				// UseShellExecute lets the shell open the URL with its default handler; the empty
				// catch means a failed launch never escapes the click handler.
				Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
			}
			catch
			{
			}
		}

		private void PositionNearTray()
		{
			// Layout is forced before ActualWidth and ActualHeight are read, because they are not
			// yet set at SourceInitialized.
			Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
			Arrange(new System.Windows.Rect(DesiredSize));

			var work = SystemParameters.WorkArea;
			Left = work.Right - ActualWidth - 10;
			Top = work.Bottom - ActualHeight - 10;
		}

		/// <summary>
		/// The numbering is the same as the enum in EnableFilterWindow, and the int values are what
		/// SetStatus receives.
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
