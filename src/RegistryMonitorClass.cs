using System;
using System.Linq;
using System.Threading;
using Evritra.PluginUtilities;
using Microsoft.Win32;

namespace Evritra.SystemNotificationPlugin
{
    /// <summary>
    /// Watches one registry value and calls back with the task GUID (the last part of the key path)
    /// each time the value changes. The value is polled through the registry API.
    /// </summary>
    internal class RegistryMonitorClass
    {
        internal class RegMonitorParams
        {
            /// <summary>
            /// The hive's name, as Registry.LocalMachine.Name gives it
            /// </summary>
            public string hive;

            public string keyPath;

            public string valueName;

            public Action<string> callbackMethod;
        }

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly RegMonitorParams _params;

        private readonly PluginHostInvokerV1 _pluginHost;

        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        public RegistryMonitorClass(RegMonitorParams regParams, PluginHostInvokerV1 pluginHost)
        {
            _params = regParams;
            _pluginHost = pluginHost;
        }

        /// <summary>
        /// Watches the value until Stop is called
        /// </summary>
        public void Start()
        {
            RegistryKey hive = new[] { Registry.LocalMachine, Registry.CurrentUser, Registry.Users, Registry.ClassesRoot, Registry.CurrentConfig }.First(k => k.Name == _params.hive);
            string taskGuid = _params.keyPath.Substring(_params.keyPath.LastIndexOf('\\') + 1);
            string last = ReadValue(hive);
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "watching " + _params.keyPath + "\\" + _params.valueName);
            while (!_stopped.WaitOne(PollInterval))
            {
                string current = ReadValue(hive);
                if (current != last)
                {
                    last = current;
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "registry value changed: " + _params.keyPath + "\\" + _params.valueName);
                    _params.callbackMethod(taskGuid);
                }
            }
        }

        public void Stop()
        {
            _stopped.Set();
        }

        /// <summary>
        /// The key is opened anew and closed each time, so a value that another process wrote is
        /// read rather than a copy that the registry keeps while the key is open.
        /// </summary>
        private string ReadValue(RegistryKey hive)
        {
            try
            {
                using (RegistryKey key = hive.OpenSubKey(_params.keyPath))
                {
                    return key?.GetValue(_params.valueName)?.ToString();
                }
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((uint)LogLevel.ERROR, "could not read " + _params.keyPath + ": " + e.Message);
                return null;
            }
        }
    }
}
