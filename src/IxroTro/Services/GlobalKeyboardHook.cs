/*
 * Installs a desktop-wide low-level keyboard hook on construction and raises CtrlShiftNPressed
 * once per press of N while Control and Shift are held and Alt is not. Every keystroke is passed
 * on to the next hook, so no key is blocked. Dispose removes the hook.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxroTro.Services;

internal sealed class GlobalKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    /// <summary>
    /// The native hook keeps only a function pointer, so the delegate is held in this field to stop
    /// the garbage collector from collecting it while the hook is installed.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private bool _nDown;
    private IntPtr _hook;

    public GlobalKeyboardHook()
    {
        _proc = HookProc;
        // Thread id 0 with the current module's handle installs the hook for all threads on the
        // desktop rather than for a single thread.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public event Action? CtrlShiftNPressed;

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode means the message must be passed on without processing.
        if (nCode >= 0)
        {
            // lParam points to a KBDLLHOOKSTRUCT whose first field is the virtual-key code, and
            // 0x4E is the code for N.
            var vk = Marshal.ReadInt32(lParam);
            if (vk == 0x4E)
            {
                var isKeyDown = wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN;
                var firstDown = isKeyDown && !_nDown;
                // Tracking whether N is held stops auto-repeat key-downs, which arrive with _nDown
                // already true, from firing again; a key-up resets the flag.
                _nDown = isKeyDown;
                if (firstDown && IsDown(VK_CONTROL) && IsDown(VK_SHIFT) && !IsDown(VK_MENU))
                {
                    // Handler exceptions are swallowed so they cannot escape into the native
                    // callback.
                    try
                    {
                        CtrlShiftNPressed?.Invoke();
                    }
                    catch
                    {
                    }
                }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// GetAsyncKeyState sets the high bit when the key is currently down.
    /// </summary>
    private static bool IsDown(int vKey) => (GetAsyncKeyState(vKey) & 0x8000) != 0;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    public void Dispose()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
