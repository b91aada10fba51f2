// Stand-in for com0com's setup tool setupc.exe: com0com is a Windows driver. It knows the pairs
// CNCA<n>/CNCB<n> for n below COM0COM_STANDIN_PAIRS (default 1), the ones the kernel32 stand-in
// opens.
//   setupc list      lists the pairs as setupc does, with Windows line ends
//   setupc register  records this folder as com0com's Install_Dir, as its installer does
using System;
using System.IO;
using Microsoft.Win32;

namespace Com0comStandIn
{
    class Setupc
    {
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "list")
            {
                int pairs = int.Parse(Environment.GetEnvironmentVariable("COM0COM_STANDIN_PAIRS") ?? "1");
                for (int pair = 0; pair < pairs; pair++)
                {
                    Console.Write("       CNCA" + pair + " PortName=-\r\n       CNCB" + pair + " PortName=-\r\n");
                }
                return 0;
            }
            if (command == "register")
            {
                string folder = Path.GetDirectoryName(typeof(Setupc).Assembly.Location);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\com0com"))
                {
                    key.SetValue("Install_Dir", folder);
                }
                Console.WriteLine("com0com Install_Dir: " + folder);
                return 0;
            }
            Console.Error.WriteLine("usage: setupc list | register");
            return 1;
        }
    }
}
