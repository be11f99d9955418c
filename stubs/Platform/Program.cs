// Stand-in for the SelreNia trading platform, the far end of both pipes. It listens on
// net.pipe://localhost/SelreNiaPipeQuik and net.pipe://localhost/SelreNiaPipeMt5, prints every call
// a client makes with its arguments as the DataContract XML that travelled, answers Ping with true,
// and runs commands read from standard input, one a line, until the input ends:
//   quik <Operation> [argument ...]   calls an operation of the Quik client's callback contract
//   mt5 <Operation> [argument ...]    the same for the MetaTrader 5 client
//   wait <seconds>                    pauses
// An argument is a plain string, or @file for a file holding a contract object's XML. Lines
// starting with # are comments.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Platform
{
    static class Program
    {
        static readonly object Output = new object();

        static int Main()
        {
            var hosts = new[] { "quik", "mt5" }.ToDictionary(name => name, name =>
                new PipeHost("net.pipe://localhost/SelreNiaPipe" + (name == "quik" ? "Quik" : "Mt5"), (connection, operation, arguments, isOneWay) => Receive(name, operation, arguments)));
            Print("listening on net.pipe://localhost/SelreNiaPipeQuik and net.pipe://localhost/SelreNiaPipeMt5");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                try
                {
                    if (words[0] == "wait")
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                    else if (hosts.TryGetValue(words[0], out var host) && words.Length > 1)
                        Send(words[0], host.Client, words[1], words.Skip(2).Select(a => a.StartsWith("@") ? File.ReadAllText(a.Substring(1)) : PipeConnection.ToXml(a)).ToArray());
                    else
                        Print($"unknown command: {line}");
                }
                catch (Exception exception)
                {
                    Print($"{line}: {exception.Message}");
                }
            }

            foreach (var host in hosts.Values)
                host.Dispose();
            return 0;
        }

        static string Receive(string client, string operation, string[] arguments)
        {
            Print($"[{client}] {operation}" + string.Concat(arguments.Select(a => Environment.NewLine + "    " + a)));
            return operation == "Ping" ? PipeConnection.ToXml(true) : null;
        }

        static void Send(string client, PipeConnection connection, string operation, string[] arguments)
        {
            if (connection == null)
            {
                Print($"[{client}] no client is connected: {operation} not sent");
                return;
            }
            Print($"[{client}] <- {operation}" + string.Concat(arguments.Select(a => Environment.NewLine + "    " + a)));
            connection.Call(operation, true, arguments);
        }

        static void Print(string text)
        {
            lock (Output)
                Console.WriteLine(text);
        }
    }
}
