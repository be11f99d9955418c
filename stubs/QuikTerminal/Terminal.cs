// Stand-in for the Quik terminal (see Program.cs): one Lua state holding the terminal's functions
// (terminal.lua) and the plug-in opened through its luaopen export, with main run in a Lua thread
// on a thread of its own, as the terminal runs a script's main.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace QuikTerminal
{
    public sealed class Terminal
    {
        readonly bool lua53;
        Thread main;

        /// <summary>A new state with Lua's libraries and terminal.lua; folder is what getWorkingFolder gives.</summary>
        public Terminal(bool lua53, string folder)
        {
            this.lua53 = lua53;
            State = lua53 ? Lua53.luaL_newstate() : Lua51.luaL_newstate();
            if (lua53)
                Lua53.luaL_openlibs(State);
            else
                Lua51.luaL_openlibs(State);
            Run("terminal_folder = [==[" + folder + "]==]");
            Run(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.lua")), "terminal.lua");
        }

        public IntPtr State { get; }

        /// <summary>
        /// Runs a chunk on the state, or on a thread of it, and gives its first result as text (null
        /// for none). A Lua error throws with Lua's message. The stack is left as it was.
        /// </summary>
        public string Run(string code, string chunkName = "host", IntPtr thread = default)
        {
            var state = thread == IntPtr.Zero ? State : thread;
            var bytes = Encoding.UTF8.GetBytes(code);
            var top = lua53 ? Lua53.lua_gettop(state) : Lua51.lua_gettop(state);
            var status = lua53 ? Lua53.luaL_loadbufferx(state, bytes, (UIntPtr)bytes.Length, chunkName, null) : Lua51.luaL_loadbuffer(state, bytes, (UIntPtr)bytes.Length, chunkName);
            if (status == 0)
                status = lua53 ? Lua53.lua_pcallk(state, 0, 1, 0, IntPtr.Zero, IntPtr.Zero) : Lua51.lua_pcall(state, 0, 1, 0);
            var text = lua53 ? Lua53.lua_tolstring(state, -1, out var length) : Lua51.lua_tolstring(state, -1, out length);
            var result = text == IntPtr.Zero ? null : new byte[(int)length];
            if (result != null)
                Marshal.Copy(text, result, 0, result.Length);
            if (lua53)
                Lua53.lua_settop(state, top);
            else
                Lua51.lua_settop(state, top);
            if (status != 0)
                throw new Exception(result == null ? "Lua error " + status : Encoding.UTF8.GetString(result));
            return result == null ? null : Encoding.UTF8.GetString(result);
        }

        /// <summary>
        /// Calls the plug-in's luaopen export for this Lua version with the state, as loading the
        /// plug-in from a script does. The export is the static method whose DllExport name it is.
        /// </summary>
        public void Open(Assembly plugin)
        {
            var name = lua53 ? "luaopen_SelreNiaQuik53" : "luaopen_SelreNiaQuik";
            var export = plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .First(m => m.GetCustomAttributes().Any(a => a.GetType().Name == "DllExportAttribute" && (string)a.GetType().GetProperty("ExportName").GetValue(a) == name));
            export.Invoke(null, new object[] { State });
        }

        /// <summary>
        /// Runs main in a new Lua thread on a thread of its own. The Lua thread stays on the state's
        /// stack, below whatever Run leaves, which keeps it from being collected.
        /// </summary>
        public void StartMain()
        {
            var thread = lua53 ? Lua53.lua_newthread(State) : Lua51.lua_newthread(State);
            main = new Thread(() =>
            {
                try
                {
                    Run("main()", "main", thread);
                    Console.WriteLine("main returned");
                }
                catch (Exception exception)
                {
                    Console.WriteLine("main failed: " + exception.Message);
                }
            }) { IsBackground = true };
            main.Start();
        }

        /// <summary>Calls OnStop and waits for main to return, as the terminal stops a script.</summary>
        public void Stop()
        {
            // OnStop and main's end both wait for pending finalizers, and Mono wakes one such waiter
            // a finalizer pass: passes are kept coming until main has returned.
            using (new Timer(_ => { new Pending(); GC.Collect(); }, null, 100, 100))
            {
                Run("OnStop(1)");
                main?.Join();
            }
        }

        /// <summary>Garbage with a finalizer: collecting it makes a finalizer pass.</summary>
        sealed class Pending
        {
            ~Pending()
            {
            }
        }
    }
}
