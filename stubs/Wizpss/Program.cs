// Stand-in for the accounting program's version utility Wizpss.exe, which HashHdsLoader downloads
// from the update server and runs with "ver": it prints the installed version, read from the Version
// value under the registry key whose Project value names the installed program.
using System;
using Microsoft.Win32;

namespace Wizpss
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "ver")
                return 1;
            RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\WizSoft\Hashavsheva");
            if (rKey == null)
                return 1;
            Console.WriteLine(rKey.GetValue("Version"));
            return 0;
        }
    }
}
