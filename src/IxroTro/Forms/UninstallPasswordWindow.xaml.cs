/*
 * Asks for a password and reports the result to another process through named global wait handles.
 * The OK handle is set only after the password is verified. The cancel handle is set by the Cancel
 * button and again on any close without success. Verification first tries a gRPC Login on a local
 * channel. If that does not succeed, it runs the service executable with -checkpassword, and exit
 * code 0 means the password is correct. IsSuccess lets the caller read the outcome after the
 * dialog closes.
 */
using Grpc.Net.Client;
using static MelbeTix.DraroViaGRPC;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace IxroTro.Forms;

public partial class UninstallPasswordWindow : Window
{
    public const string EVENT_REMOVE_OK = @"Global\E93AC9B6-7E8A-434b-A560-71B0BAE81A63";
    public const string EVENT_REMOVE_CANCEL = @"Global\817A6FC0-0235-4471-A873-509EB650DD38";

    /// <summary>
    /// This stays false until a password is verified. The Closed handler reads it to decide whether
    /// to signal cancel.
    /// </summary>
    private bool _isSuccess = false;
    public bool IsSuccess => _isSuccess;

    public UninstallPasswordWindow()
    {
        InitializeComponent();
        
        Loaded += (_, _) => PbPassword.Focus();
        // Handling Closed covers any way the window is closed, such as the title-bar button, and
        // not only the Cancel button.
        Closed += UninstallPasswordWindow_Closed;
    }

    private void PbPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            BtnOk_Click(sender, e);
            e.Handled = true;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var password = PbPassword.Password;
        if (string.IsNullOrEmpty(password))
        {
            ShowError("Введите пароль.");
            return;
        }

        try
        {
            // _isSuccess is set before Close, so the Closed handler that Close triggers does not
            // also signal cancel.
            if (VerifyUninstallPassword(password))
            {
                _isSuccess = true;
                SignalEvent(EVENT_REMOVE_OK);
                Close();
            }
            else
            {
                ShowError("Неверный пароль.");
                PbPassword.Clear();
                PbPassword.Focus();
            }
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка проверки пароля: {ex.Message}");
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Close then runs the Closed handler, which sets the cancel handle again because
        // _isSuccess is still false.
        SignalEvent(EVENT_REMOVE_CANCEL);
        Close();
    }

    private void UninstallPasswordWindow_Closed(object? sender, EventArgs e)
    {
        if (!_isSuccess)
        {
            SignalEvent(EVENT_REMOVE_CANCEL);
        }
    }

    /// <summary>
    /// Only an existing handle is opened. If no other process has created it, nothing happens, and
    /// all errors are swallowed.
    /// </summary>
    public static void SignalEvent(string eventName)
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(eventName, out var evt))
            {
                using (evt)
                {
                    evt.Set();
                }
            }
        }
        catch { }
    }

    private bool VerifyUninstallPassword(string password)
    {
        // Пытаемся проверить через gRPC Login
        try
        {
            using var channel = GrpcChannel.ForAddress("http://localhost:5200");
            var client = new DraroViaGRPCClient(channel);
            // Login is sent with the password only, and no login field is set.
            var result = client.Login(new global::MelbeTix.LoginData { Password = password });
            if (result.Code == 0)
            {
                return true;
            }
        }
        catch
        {
            // Игнорируем ошибки соединения
        }

        // Фоллбэк: вызываем NPService.exe -checkpassword
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // The executable is looked for first in a "service" folder beside the application
            // folder, then in the application folder itself. If neither exists, the method returns
            // false.
            var npService = Path.Combine(baseDir, "..", "service", "NPService.exe");
            if (!File.Exists(npService))
            {
                npService = Path.Combine(baseDir, "NPService.exe");
            }

            if (File.Exists(npService))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = npService,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("-checkpassword");
                // ArgumentList passes the password as a separate argument, so the runtime handles
                // quoting of spaces.
                startInfo.ArgumentList.Add(password);

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    process.WaitForExit(5000);
                    return process.ExitCode == 0;
                }
            }
        }
        catch
        {
            // Игнорируем ошибки запуска процесса
        }

        return false;
    }

    private void ShowError(string message)
    {
        TbStatus.Text = message;
        TbStatus.Visibility = Visibility.Visible;
    }
}
