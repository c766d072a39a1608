using System;
using System.Reflection;

namespace Evritra.PluginUtilities
{
    /// <summary>
    /// Log levels understood by the host's LogMessage
    /// </summary>
    public enum LogLevel : uint
    {
        ERROR = 1,
        DEBUG = 4
    }

    /// <summary>
    /// Calls the host object that the broker hands to the plugin. The broker passes a plain object,
    /// so its public methods are found by name and parameter types.
    /// </summary>
    public class PluginHostInvokerV1
    {
        private readonly object _pluginHost;

        public PluginHostInvokerV1(object pluginHost)
        {
            _pluginHost = pluginHost;
        }

        public void LogMessage(uint level, string message)
        {
            Invoke("LogMessage", new[] { typeof(uint), typeof(string) }, level, message);
        }

        public string Send(string command, string data)
        {
            return (string)Invoke("Send", new[] { typeof(string), typeof(string) }, command, data);
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            return (string)Invoke("SendToTarget", new[] { typeof(string), typeof(string), typeof(string), typeof(string) }, command, data, targetId, targetName);
        }

        private object Invoke(string name, Type[] types, params object[] args)
        {
            MethodInfo method = _pluginHost.GetType().GetMethod(name, types);
            try
            {
                return method.Invoke(_pluginHost, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
