// The far end of the named-pipe stand-in (see Contracts.cs), for the platform stand-in and the
// tests: it listens on net.pipe://localhost/Name, hands every incoming call to a handler as the
// operation's name and its arguments' XML, and calls the latest client's callback operations.
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace System.ServiceModel
{
    public sealed class PipeHost : IDisposable
    {
        readonly string pipeName;
        readonly IncomingCallHandler handler;
        readonly List<PipeConnection> connections = new List<PipeConnection>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        NamedPipeServerStream waiting;

        public PipeHost(string address, IncomingCallHandler handler)
        {
            pipeName = new EndpointAddress(address).PipeName;
            this.handler = handler;
            new Thread(AcceptLoop) { IsBackground = true, Name = "pipe host " + pipeName }.Start();
        }

        /// <summary>The client that connected last and is still connected, or null.</summary>
        public PipeConnection Client
        {
            get
            {
                lock (connections)
                    return connections.LastOrDefault(c => c.IsOpen);
            }
        }

        void AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                var server = waiting = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Disposing the waiting stream, not the token alone, ends the wait under Mono.
                    server.WaitForConnectionAsync(stop.Token).Wait();
                }
                catch (Exception)
                {
                    server.Dispose();
                    continue;
                }
                if (stop.IsCancellationRequested)
                {
                    server.Dispose();
                    break;
                }

                var connection = new PipeConnection(server, handler);
                lock (connections)
                {
                    connections.RemoveAll(c => !c.IsOpen);
                    connections.Add(connection);
                }
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            waiting?.Dispose();
            lock (connections)
            {
                foreach (var connection in connections)
                    connection.Close();
                connections.Clear();
            }
        }
    }
}
