using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Evritra.PluginUtilities;


namespace Evritra.SystemNotificationPlugin
{
    /// <summary>
    /// Define session change event and reason
    /// </summary>
    public delegate void SessionChangeEventHandler(object sender, SessionChangeEventArgs e);
    /// <summary>
    /// Values match the WTS_SESSION_* codes carried in WPARAM of WM_WTSSESSION_CHANGE, so the cast
    /// in WndProc maps them directly.
    /// </summary>
    public enum SessionChangeReason
    {
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8
    }

    /// <summary>
    /// Store the session change reason
    /// </summary>
    public class SessionChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Get or Set the session change reason
        /// </summary>
        public SessionChangeReason Reason { get; set; }

        /// <summary>
        /// SessionChangeEventArgs
        /// </summary>
        public SessionChangeEventArgs() { }
    }

    /// <summary>
    /// Encapsulates an invisible window to receive WM_WTSSESSION_CHANGE message
    /// </summary>
    internal class MessageHandlerWnd : NativeWindow
    {
        private PluginHostInvokerV1 _pluginHost;

        private const int WM_SESSIONCHANGE = 0x02B1;
        /// <summary>
        /// Requests notifications for every session on the machine, not only the session owning
        /// this window.
        /// </summary>
        private const int NOTIFY_FOR_ALL_SESSIONS = 1;

        [DllImport("wtsapi32.dll", EntryPoint = "WTSRegisterSessionNotification")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, Int32 dwFlags);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSUnRegisterSessionNotification", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        private event SessionChangeEventHandler SessionChanged;

        /// <summary>
        /// Get the create parameters and create a handler
        /// </summary>
        public MessageHandlerWnd(PluginHostInvokerV1 pluginHost, SessionChangeEventHandler sessionChanged)
        {
            _pluginHost = pluginHost;
            SessionChanged = sessionChanged;
            // create the handle for the invisible window
            CreateParams prms = new CreateParams();
            // A default CreateParams gives a hidden window whose only job is to receive messages.
            // Mono's window creation throws on a null caption, so it gets an empty one.
            prms.Caption = "";
            CreateHandle(prms);
            /// Receive session change notification
            WTSRegisterSessionNotification(Handle, NOTIFY_FOR_ALL_SESSIONS);
        }

        /// <summary>
        /// Cleanup the handler
        /// </summary>
        ~MessageHandlerWnd()
        {
            try
            {
                WTSUnRegisterSessionNotification(Handle);
                DestroyHandle();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends the session notifications on the window's own thread, once its message loop has
        /// ended; the window itself goes with that thread.
        /// </summary>
        public void Release()
        {
            WTSUnRegisterSessionNotification(Handle);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Actual WndProc(message processing) method for this invisible window.
        /// </summary>
        /// <param name="msg">Windows message</param>
        protected override void WndProc(ref Message msg)
        {
            switch (msg.Msg)
            {
                case WM_SESSIONCHANGE:
                    {
                        _pluginHost.LogMessage((uint)LogLevel.DEBUG, "session changed. wp=" + msg.WParam.ToString());

                        // fire an event when the message is received
                        if (msg.LParam != IntPtr.Zero)
                        {
                            try
                            {
                                if (SessionChanged != null)
                                {
                                    SessionChanged(null, new SessionChangeEventArgs()
                                    {
                                        Reason = (SessionChangeReason)(int)msg.WParam
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                _pluginHost.LogMessage((uint)LogLevel.ERROR, "Exception occured while handling session change " + ex.Message);
                            }
                        }
                        break;
                    }
            }

            // Always let base class process message
            base.WndProc(ref msg);
        }
    }

    /// <summary>
    /// Create and manage lifetime of invisible window
    /// </summary>
    internal class MessagePumpManager
    {
        private Thread messagePump;
        private AutoResetEvent messagePumpRunning = new AutoResetEvent(false);
        public event SessionChangeEventHandler SessionChanged;
        private PluginHostInvokerV1 _pluginHost;
        private MessageHandlerWnd _messageHandlerWindow = null;
        private Control _pumpThreadControl = null;

        /// <summary>
        /// Starts an instance of an invisible form in a separate thread.
        /// This instance will receive and handle specific Windows messages.
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms632599.aspx
        /// 
        /// This method allows to receive session change notification outside of the UI thread.
        /// </summary>
        public void StartMessagePump(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
            messagePump = new Thread(RunMessagePump);
            messagePump.Name = "ManualMessagePump";
            messagePump.Start();
            messagePumpRunning.WaitOne();
        }

        /// <summary>
        /// Actual thread starts from this method.
        /// </summary>
        private void RunMessagePump()
        {
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Subscribed to SessionSwitch event");
            // Create our message pump window
            _messageHandlerWindow = new MessageHandlerWnd(_pluginHost, SessionChanged);
            // A hidden control made on this thread lets StopMessagePump run code on it
            _pumpThreadControl = new Control() { Visible = false };
            _ = _pumpThreadControl.Handle;

            // Unblocks StartMessagePump only after the window exists and is registered, so no
            // early logon notification is missed.
            messagePumpRunning.Set();
            Application.Run();
            _pumpThreadControl.Dispose();
            _messageHandlerWindow.Release();
        }

        /// <summary>
        /// Posts an OS message to stop message pumping.
        /// </summary>
        public void StopMessagePump()
        {
            try
            {
                // Clearing the event here does not affect the window, which took its own copy of
                // the handler when it was created.
                SessionChanged = null;
                // ExitThread ends only the message loop of the calling thread, so it is run on the
                // pump thread; Application.Exit would end every loop in the host process.
                _pumpThreadControl.BeginInvoke(new MethodInvoker(Application.ExitThread));
            }
            catch { }
        }
    }
}
