// The console device (a stand-in for the phone and its screen): the command line around ConsoleDevice.
//   quanoZa.Device --data DIR [--share FILE]
// Prints the app's screen, then reads one command a line from stdin and prints the screen again, each print
// ending with an empty line; EOF or quit ends.
using System;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null, share = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data")
                    data = args[i + 1];
                else if (args[i] == "--share")
                    share = args[i + 1];
            }
            if (data == null)
            {
                Console.Error.WriteLine("usage: quanoZa.Device --data DIR [--share FILE]");
                return 2;
            }

            var device = ConsoleDevice.Launch(data, share);
            bool echo = Console.IsInputRedirected;
            Console.WriteLine(device.Screen());
            while (true)
            {
                if (!echo)
                    Console.Write("> ");
                string line = Console.ReadLine();
                if (line == null)
                    break;
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (echo)
                    Console.WriteLine("> " + line);
                if (line == "quit")
                    break;
                Console.WriteLine(device.Run(line));
            }
            device.Quit();
            Environment.Exit(0);
            return 0;
        }
    }
}
