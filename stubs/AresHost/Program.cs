// Stand-in for the Ares engine's host program: the start. Options: --platform void|pc|steam|ios|nacl
// (default pc), --data <folder> (default: the data folder beside the program), --save <folder>
// (default: ./saves). Commands come one a line on standard input.
using System;
using System.IO;

namespace AresHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string platform = "pc";
            string data = Path.Combine(AppContext.BaseDirectory, "data");
            string save = "saves";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--platform": platform = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--save": save = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 2;
                }
            }
            Host host = new Host(Console.Out);
            host.Start(data, save, Host.ParsePlatform(platform));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!host.Command(line))
                    break;
            }
            return 0;
        }
    }
}
