/*
 * Renames this process's Unity window to Title through user32 calls, but only when productName
 * equals ProductName. Apply enumerates top-level windows and keeps those owned by the current
 * process id with class UnityWndClass. It rewrites only the titles that differ, so repeated calls
 * change nothing once the title is set. Logging is bounded: at most three change messages and one
 * failure message.
 */
namespace MinoNo.Boot
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Titulo da janela no desktop.
    /// </summary>
    public static class DesktopWindowTitle
    {
        public const string Title = "MU Jalvelor";
        public const string ProductName = "MuJalvelor";

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr hwnd, StringBuilder buf, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hwnd, StringBuilder buf, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowTextW(IntPtr hwnd, string text);
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        private static bool s_Logged;
        private static int s_Changes;

        /// <summary>
        /// Corrige o título das janelas do processo. Seguro para chamar muitas
        /// vezes: a Unity pode voltar a escrever o próprio título, então o boot
        /// reaplica.
        /// </summary>
        public static void Apply()
        {
            // So age quando o productName e o do jogo.
            if (Application.productName != ProductName)
            {
                return;
            }
            try
            {
                uint pid = (uint)Process.GetCurrentProcess().Id;
                int changed = 0;
                // EnumWindows runs the callback synchronously for each window, so the closure can
                // increment changed, and returning true keeps the enumeration going.
                EnumWindows((hwnd, _) =>
                {
                    GetWindowThreadProcessId(hwnd, out uint p);
                    if (p != pid)
                    {
                        return true;
                    }
                    // The class buffer holds 64 characters, so a longer class name is truncated
                    // and will not match UnityWndClass.
                    var cls = new StringBuilder(64);
                    GetClassNameW(hwnd, cls, cls.Capacity);
                    if (cls.ToString() != "UnityWndClass")
                    {
                        return true;
                    }
                    var title = new StringBuilder(128);
                    GetWindowTextW(hwnd, title, title.Capacity);
                    // changed counts only windows whose SetWindowTextW call reported success.
                    if (title.ToString() != Title && SetWindowTextW(hwnd, Title))
                    {
                        changed++;
                    }
                    return true;
                }, IntPtr.Zero);
                // Only the first three calls that changed a title are logged. On the first,
                // s_Changes goes from 0 to 1 and no suffix is added. On the second, it goes to 2
                // and the note that Unity had restored its title is appended.
                if (changed > 0 && s_Changes++ < 3)
                {
                    BootLog.Write("boot", "titulo da janela: \"" + Title + "\" (productName continua "
                        + Application.productName + ")" + (s_Changes > 1 ? "; a Unity tinha voltado o titulo" : ""));
                }
            }
            catch (Exception e)
            {
                // Any failure is logged only once, for example a DllNotFoundException where
                // user32.dll does not exist, and the window keeps Unity's title.
                if (!s_Logged)
                {
                    s_Logged = true;
                    BootLog.Write("boot", "titulo da janela: mantido o da Unity (" + e.GetType().Name + ")");
                }
            }
        }
    }
}
