// Stand-in for the Ares engine's host program: the start. Options: --platform void|pc|steam|ios|nacl
// (default pc), --data <folder> (default: the data folder beside the program), --save <folder>
// (default: ./saves), --set <config/path>=<value> (any number; e.g. first_screen=jump_screen).
// Commands come one a line on standard input.
using System;
using System.Collections.Generic;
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
            List<string> settings = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--platform": platform = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--save": save = args[i + 1]; break;
                    case "--set":
                        if (args[i + 1].IndexOf('=') <= 0)
                        {
                            Console.Error.WriteLine("A setting is path=value, not " + args[i + 1]);
                            return 2;
                        }
                        settings.Add(args[i + 1]);
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 2;
                }
            }
            AresInterop.AresPlatform.PlatformEnum platformType;
            try
            {
                platformType = Host.ParsePlatform(platform);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            Host host = new Host(Console.Out);
            host.Start(data, save, platformType, settings);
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
