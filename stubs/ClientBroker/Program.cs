// Stand-in for the client broker, the device service's host program that loads plug-ins: it hands
// the plug-in a host object, calls Init, reads typed lines (`logon NAME`, `logoff`) until `stop` or
// the end of input, then calls Stop.
using System;
using System.IO;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using WindowsStandIns;

namespace ClientBroker
{
    /// <summary>
    /// The host object: the plug-in calls its public methods by name
    /// </summary>
    public class PluginHost
    {
        private readonly string _policyFile;

        public PluginHost(string policyFile)
        {
            _policyFile = policyFile;
        }

        public void LogMessage(uint level, string message)
        {
            Console.WriteLine("[" + level + "] " + message);
        }

        public string Send(string command, string data)
        {
            Console.WriteLine("Send " + command);
            switch (command)
            {
                case "Get-DeviceConfig":
                    string policy = JsonConvert.SerializeObject(new { configPolicy = File.ReadAllText(_policyFile) });
                    return Reply(true, policy);
                case "Get-UdcStatus":
                    return Reply(true, "");
                default:
                    return Reply(false, "");
            }
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            Console.WriteLine("SendToTarget command=" + command + " data=" + data + " targetId=" + targetId + " targetName=" + targetName);
            return Reply(true, "");
        }

        private static string Reply(bool isSuccess, string data)
        {
            return JsonConvert.SerializeObject(new Result { isSuccess = isSuccess, cppCliMessage = new CppCliMessage { response = new Response { data = data } } });
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ClientBroker.exe <policy file>");
                return 2;
            }
            IPluginV1 plugin = new Evritra.SystemNotificationPlugin.SystemNotificationPlugin(new PluginHost(args[0]));
            plugin.Init();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "logon")
                {
                    WindowsSessions.Logon(words[1]);
                }
                else if (words.Length == 1 && words[0] == "logoff")
                {
                    WindowsSessions.Logoff();
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: logon NAME, logoff, stop");
                }
            }
            plugin.Stop();
            return 0;
        }
    }
}
