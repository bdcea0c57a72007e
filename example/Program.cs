using System;
using System.IO;

namespace SignColorPicker.Example
{
    /// <summary>The start: one command a line on standard input; quit or the end of input unloads the plug-in.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            using (Host host = new Host(configPath))
            {
                Console.WriteLine("config file: " + host.Plugin.Config.ConfigFilePath);
                Console.WriteLine("commands: open, click NAME, type TEXT, enter, wait SECONDS, lang NAME, show, sign, quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    if (line.Trim().Length > 0) Console.Write(host.Run(line));
            }
        }
    }
}
