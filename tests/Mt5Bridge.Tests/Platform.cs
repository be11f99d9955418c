using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

// The bridge is a process-wide singleton with a static session: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Mt5Bridge.Tests
{
    /// <summary>The platform's end of the pipe for the tests: records every call the bridge makes.</summary>
    static class Platform
    {
        static readonly ConcurrentQueue<KeyValuePair<string, string[]>> Calls = new ConcurrentQueue<KeyValuePair<string, string[]>>();

        static readonly PipeHost Host = new PipeHost("net.pipe://localhost/SelreNiaPipeMt5", (connection, operation, arguments, isOneWay) =>
        {
            Calls.Enqueue(new KeyValuePair<string, string[]>(operation, arguments));
            return operation == "Ping" ? PipeConnection.ToXml(true) : null;
        });

        /// <summary>Connector's static constructor looks up "Eastern Standard Time": stubs/zoneinfo holds it.</summary>
        [ModuleInitializer]
        internal static void SetTimeZoneFolder()
        {
            Environment.SetEnvironmentVariable("TZDIR", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/zoneinfo")));
        }

        static long slot = -1;

        /// <summary>
        /// Initializes a session as the expert does, unless one is open, and waits for its Start. The
        /// tests share it.
        /// </summary>
        public static void Open()
        {
            if (slot >= 0)
                return;
            while (Calls.TryDequeue(out _))
            {
            }
            slot = Connector.Connect("5551234", "AMP Global Ltd.", 2);
            Await("Start");
        }

        /// <summary>Deinitializes the session and waits for its Stop.</summary>
        public static void Close()
        {
            Connector.Disconnect(slot);
            slot = -1;
            Await("Stop");
        }

        /// <summary>Calls a one-way operation of the bridge's callback contract.</summary>
        public static void Send(string operation, params object[] arguments)
        {
            Until(() => Host.Client != null);
            Host.Client.Call(operation, true, arguments.Select(a => PipeConnection.ToXml(a)).ToArray());
        }

        /// <summary>The arguments' XML of the first call of the operation that matches.</summary>
        public static string[] Await(string operation, Func<string[], bool> match = null)
        {
            string[] found = null;
            Assert.True(Until(() => (found = Calls.Where(c => c.Key == operation).Select(c => c.Value).FirstOrDefault(a => match == null || match(a))) != null), operation + " did not arrive");
            return found;
        }

        /// <summary>The first argument of the first call of the operation that matches, read back.</summary>
        public static T Await<T>(string operation, Func<T, bool> match = null) where T : class
        {
            return (T)PipeConnection.FromXml(Await(operation, a => match == null || match((T)PipeConnection.FromXml(a[0], typeof(T))))[0], typeof(T));
        }

        public static int Count(string operation) => Calls.Count(c => c.Key == operation);

        public static bool Received(string operation, Func<string[], bool> match)
        {
            return Calls.Any(c => c.Key == operation && match(c.Value));
        }

        public static bool Until(Func<bool> condition)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(5); !condition(); Thread.Sleep(10))
                if (DateTime.UtcNow > deadline)
                    return false;
            return true;
        }
    }
}
