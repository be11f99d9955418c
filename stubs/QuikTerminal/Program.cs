// Stand-in for the Quik terminal, the Lua host that loads the plug-in. It runs Debian's Lua 5.1
// (or 5.3 with --lua53), defines the terminal's functions the plug-in calls (terminal.lua) over the
// data a script writes (see sample.lua), opens the plug-in through its luaopen export, calls OnInit,
// runs main in a Lua thread on a thread of its own, fires the callbacks the data's events list with
// their delays, then calls OnStop and waits for main.
//   QuikTerminal.exe [--lua53] path/to/SelreNiaQuik.dll path/to/data.lua
// One Lua state must not be entered by two threads at once. The plug-in's main touches Lua only
// while it runs a request from the platform, so events must be timed for when the platform sends
// none: the sample command file for the platform stand-in spaces its requests with waits.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace QuikTerminal
{
    static class Program
    {
        static int Main(string[] args)
        {
            var lua53 = args.Contains("--lua53");
            var paths = args.Where(a => a != "--lua53").ToArray();
            if (paths.Length != 2)
            {
                Console.Error.WriteLine("usage: QuikTerminal.exe [--lua53] SelreNiaQuik.dll data.lua");
                return 1;
            }

            try
            {
                // The data script's folder stands for the terminal's folder.
                var terminal = new Terminal(lua53, Path.GetDirectoryName(Path.GetFullPath(paths[1])));
                terminal.Run(File.ReadAllText(paths[1]), Path.GetFileName(paths[1]));
                // Loaded by path, so Mono reads the plug-in's dllmap beside it.
                terminal.Open(Assembly.LoadFrom(paths[0]));
                terminal.Run("OnInit([==[" + Path.GetFullPath(paths[1]) + "]==])");
                terminal.StartMain();

                var count = int.Parse(terminal.Run("return #events"));
                for (var i = 1; i <= count; i++)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(terminal.Run($"return events[{i}][1]"), CultureInfo.InvariantCulture)));
                    terminal.Run($"fire({i})");
                }

                terminal.Stop();
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
