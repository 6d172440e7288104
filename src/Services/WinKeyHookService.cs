using System;
using System.Runtime.InteropServices;

namespace DaltaTra.Services
{
    /// <summary>
    /// Low-level keyboard hook that turns a lone press of the Win key into WinKeyTriggered. The
    /// hook runs on the thread that called StartHook, which must pump messages (the UI thread).
    /// </summary>
    public sealed class WinKeyHookService : IDisposable
    {
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string? lpModuleName);

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        // 0xE8 is an unassigned virtual key, so pressing it has no effect of its own.
        private const byte VK_MASK = 0xE8;

        // Kept in a field: the native hook holds only a pointer, and a collected delegate would
        // crash the next key press.
        private readonly LowLevelKeyboardProc _hookProc;
        private IntPtr _hookHandle = IntPtr.Zero;
        private bool _winDown;
        private bool _otherKeyPressed;

        public event Action? WinKeyTriggered;

        public WinKeyHookService()
        {
            _hookProc = HookCallback;
        }

        public void StartHook()
        {
            _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                // vkCode is the first field of KBDLLHOOKSTRUCT.
                int vkCode = Marshal.ReadInt32(lParam);
                int message = wParam.ToInt32();
                bool isWinKey = vkCode == VK_LWIN || vkCode == VK_RWIN;

                if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                {
                    if (isWinKey)
                    {
                        // Auto-repeat sends more downs while the key is held; only the first
                        // starts a new press.
                        if (!_winDown) _otherKeyPressed = false;
                        _winDown = true;
                    }
                    else if (_winDown)
                    {
                        // Win+E and every other combination pass untouched and raise nothing.
                        _otherKeyPressed = true;
                    }
                }
                else if ((message == WM_KEYUP || message == WM_SYSKEYUP) && isWinKey && _winDown)
                {
                    _winDown = false;
                    if (!_otherKeyPressed)
                    {
                        // A key between Win down and up keeps Windows from opening its own Start
                        // menu when this release passes on.
                        keybd_event(VK_MASK, 0, 0, UIntPtr.Zero);
                        keybd_event(VK_MASK, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                        WinKeyTriggered?.Invoke();
                    }
                }
            }

            return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_hookHandle == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hookHandle);
            _hookHandle = IntPtr.Zero;
        }
    }
}
