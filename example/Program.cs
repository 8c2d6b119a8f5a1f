using System;

namespace FenbeRex.RenmeRel.Example
{
    /// <summary>
    /// Does the native installer's part: creates InstallerHelper through its COM interface and
    /// calls check_serial with the command line's arguments.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example.exe AccountID Serial URL [ProxyURL ProxyPort]");
                return 1;
            }

            IInstallerHelper helper = new InstallerHelper();
            Console.WriteLine(helper.check_serial(args[0], args[1], args[2], args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null));
            return 0;
        }
    }
}
