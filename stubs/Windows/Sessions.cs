// Stand-in for Windows' sessions: the user logged on at the console (what the WMI stand-in answers)
// and logon and logoff, which post WM_WTSSESSION_CHANGE to each window registered through the
// wtsapi32 stand-in. Nobody is logged on at start.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WindowsStandIns
{
    public static class WindowsSessions
    {
        private const int WM_WTSSESSION_CHANGE = 0x02B1;

        private const int WTS_SESSION_LOGON = 5;

        private const int WTS_SESSION_LOGOFF = 6;

        private const int ConsoleSessionId = 1;

        [DllImport("wtsapi32.dll")]
        private static extern int RegisteredSessionWindows(IntPtr[] windows, int max);

        public static string ConsoleUser { get; private set; }

        public static void Logon(string user)
        {
            ConsoleUser = user;
            Post(WTS_SESSION_LOGON);
        }

        public static void Logoff()
        {
            ConsoleUser = null;
            Post(WTS_SESSION_LOGOFF);
        }

        /// <summary>
        /// Mono's internal XplatUI.PostMessage delivers the message on the window's pump thread
        /// </summary>
        private static void Post(int reason)
        {
            Assembly forms = typeof(NativeWindow).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            IntPtr[] windows = new IntPtr[64];
            int count = RegisteredSessionWindows(windows, windows.Length);
            for (int i = 0; i < count; i++)
            {
                post.Invoke(null, new object[] { windows[i], Enum.ToObject(msg, WM_WTSSESSION_CHANGE), (IntPtr)reason, (IntPtr)ConsoleSessionId });
            }
        }
    }
}
