// Stand-in for WMI (System.Management), which Mono does not implement: only what the plug-in calls.
// Win32_ComputerSystem's UserName is the user logged on at the console (WindowsSessions), or null.
using System;
using System.Collections.Generic;
using WindowsStandIns;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            if (_query.IndexOf("FROM Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new NotSupportedException("the WMI stand-in answers Win32_ComputerSystem only: " + _query);
            }
            return new[] { new ManagementObject(new Dictionary<string, object> { { "UserName", WindowsSessions.ConsoleUser } }) };
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
