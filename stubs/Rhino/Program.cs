// Stand-in for the Rhino host program (Rhino can't be had here): it loads the plug-in dll named on
// its command line, runs its Eto panel on a headless platform, and reads command lines from
// standard input: a command's English name runs it; type, select, click, check and slide work the
// open panel's visible controls; show prints them; objects prints the document; exit ends.
using System;
using System.IO;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Rhino.exe PLUGIN.dll");
                return 2;
            }
            var host = new Host(Path.GetFullPath(args[0]));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
                host.Execute(line);
            return 0;
        }
    }
}
