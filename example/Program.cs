using System;
using System.IO;

namespace OneWayFacility.Example
{
    /// <summary>
    /// The start: dotnet run --project example -- LEVELFILE, then one command a line on standard
    /// input. Piped commands are echoed so the output reads as a session.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: dotnet run --project example -- LEVELFILE");
                return 1;
            }

            LevelFile level;

            try
            {
                level = LevelFile.Load(args[0]);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                Console.WriteLine("Can't load " + args[0] + ": " + e.Message);
                return 1;
            }

            Host host = new Host(level);
            host.Start();

            string line;

            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine("> " + line);
                }

                host.Run(line);
            }

            return 0;
        }
    }
}
