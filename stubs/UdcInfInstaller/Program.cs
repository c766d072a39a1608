// Stand-in for UdcInfInstaller.exe, the device service's program that each scheduled task runs:
// `-onscheduledtask HKEY_LOCAL_MACHINE\<path>` writes LastDate, the time now, into that key.
using System;
using Microsoft.Win32;

namespace UdcInfInstaller
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "-onscheduledtask")
            {
                Console.Error.WriteLine("usage: UdcInfInstaller.exe -onscheduledtask HKEY_LOCAL_MACHINE\\<key path>");
                return 1;
            }
            // Round-trip format, so two runs in the same second still change the value
            Registry.SetValue(args[1], "LastDate", DateTime.Now.ToString("o"));
            return 0;
        }
    }
}
