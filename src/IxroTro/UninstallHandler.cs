using System.Threading;
using IxroTro.Forms;

namespace IxroTro;

/// <summary>
/// The -remove switch: shows the uninstall password window on an STA thread under a WPF
/// Application and returns when the window closes.
/// </summary>
public static class UninstallHandler
{
    public static void Run()
    {
        var thread = new Thread(() =>
        {
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            app.Run(new UninstallPasswordWindow());
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }
}
