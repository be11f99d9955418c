using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Quik.Lua;
using QuikTerminal;
using Xunit;

// The plug-in's TradeClient is a process-wide singleton on one pipe name: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreNiaQuik.Lua.Tests
{
    /// <summary>
    /// The platform's end of the pipe, recording every call the plug-in makes. One host serves
    /// every test.
    /// </summary>
    static class Platform
    {
        static readonly ConcurrentQueue<(string Operation, string[] Arguments)> Calls = new ConcurrentQueue<(string, string[])>();
        static readonly PipeHost Host = new PipeHost("net.pipe://localhost/SelreNiaPipeQuik", (connection, operation, arguments, isOneWay) =>
        {
            Calls.Enqueue((operation, arguments));
            return operation == "Ping" ? PipeConnection.ToXml(true) : null;
        });

        /// <summary>Waits for the last test's client to go, then forgets its calls.</summary>
        public static void Reset()
        {
            WaitFor(() => Host.Client == null);
            Clear();
        }

        public static void Clear()
        {
            while (Calls.TryDequeue(out _)) { }
        }

        /// <summary>The calls but the pings, by operation name.</summary>
        public static string[] Operations => Calls.Select(c => c.Operation).Where(o => o != "Ping").ToArray();

        public static T[] Received<T>(string operation) =>
            Calls.Where(c => c.Operation == operation).Select(c => (T)PipeConnection.FromXml(c.Arguments[0], typeof(T))).ToArray();

        /// <summary>The first argument of the first call of the operation that matches.</summary>
        public static T Await<T>(string operation, Func<T, bool> match)
        {
            WaitFor(() => Received<T>(operation).Any(match));
            return Received<T>(operation).First(match);
        }

        /// <summary>The arguments' XML of the last call of the operation.</summary>
        public static string[] Arguments(string operation) => Calls.Last(c => c.Operation == operation).Arguments;

        public static void Await(string operation, int count = 1) => WaitFor(() => Operations.Count(o => o == operation) >= count);

        public static void Send(string operation, params object[] arguments) =>
            Host.Client.Call(operation, true, arguments.Select(a => PipeConnection.ToXml(a)).ToArray());

        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(10);
            Assert.True(condition(), "timed out");
        }

        public static string Stubs(string path) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs", path);
    }

    /// <summary>
    /// The terminal stand-in's Lua state on stubs/QuikTerminal/sample.lua, with the plug-in opened
    /// through its luaopen export, OnInit called and main running: connected to the platform.
    /// Callbacks run on the test's thread while main is idle, that is after the platform has what
    /// main sent for the last request.
    /// </summary>
    sealed class Session : IDisposable
    {
        public Session(bool lua53 = false)
        {
            Platform.Reset();
            Terminal = new Terminal(lua53, "/opt/quik");
            Terminal.Run(File.ReadAllText(Platform.Stubs("QuikTerminal/sample.lua")));
            Terminal.Open(typeof(LuaContext).Assembly);
            Terminal.Run("OnInit('sample.lua')");
            Terminal.StartMain();
            try
            {
                Platform.Await("OnConnected");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public Terminal Terminal { get; }

        /// <summary>Sends RequestData and waits for its end.</summary>
        public void RequestData()
        {
            var count = Platform.Operations.Count(o => o == "OnRequestDataFinish");
            Platform.Send("RequestData");
            Platform.Await("OnRequestDataFinish", count + 1);
        }

        public void Dispose() => Terminal.Stop();
    }
}
