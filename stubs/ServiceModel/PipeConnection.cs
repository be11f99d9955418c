// Stand-in for WCF's net.pipe transport (see Contracts.cs): one duplex connection over a
// System.IO.Pipes stream. Either end may call the other; each message is a length-prefixed frame
// holding the operation's name and its arguments as DataContract XML.
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    /// <summary>
    /// Handles a call arriving from the far end: the operation's name and its arguments' XML in,
    /// the result's XML out (null for no result).
    /// </summary>
    public delegate string IncomingCallHandler(PipeConnection connection, string operation, string[] arguments, bool isOneWay);

    /// <summary>
    /// Unlike WCF's net.pipe transport, which speaks the .NET Message Framing protocol with
    /// binary-encoded SOAP, each frame here is a 4-byte length followed by BinaryWriter fields, so
    /// this end can talk only to another PipeConnection.
    /// </summary>
    public sealed class PipeConnection
    {
        const byte TwoWayCall = 0, OneWayCall = 1, Reply = 2, Fault = 3;
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(1);

        readonly Stream stream;
        readonly IncomingCallHandler handler;
        readonly long maxReceivedMessageSize;
        readonly object writeLock = new object();
        readonly ConcurrentDictionary<int, TaskCompletionSource<string>> pending = new ConcurrentDictionary<int, TaskCompletionSource<string>>();
        int lastId;

        public PipeConnection(Stream stream, IncomingCallHandler handler, long maxReceivedMessageSize = int.MaxValue)
        {
            this.stream = stream;
            this.handler = handler;
            this.maxReceivedMessageSize = maxReceivedMessageSize;
            new Thread(ReadLoop) { IsBackground = true, Name = "pipe reader" }.Start();
        }

        public bool IsOpen { get; private set; } = true;

        /// <summary>Raised once, when the pipe breaks or is closed.</summary>
        public event Action<PipeConnection> Closed;

        /// <summary>
        /// Sends a call; a two-way call waits for the far end's reply and returns its XML. A broken
        /// pipe throws CommunicationException, a closed connection CommunicationObjectFaultedException.
        /// </summary>
        public string Call(string operation, bool isOneWay, params string[] arguments)
        {
            if (!IsOpen)
                throw new CommunicationObjectFaultedException("The pipe connection is closed.");

            var id = Interlocked.Increment(ref lastId);
            var reply = isOneWay ? null : pending[id] = new TaskCompletionSource<string>();
            Send(isOneWay ? OneWayCall : TwoWayCall, id, operation, arguments);
            if (isOneWay)
                return null;

            if (!reply.Task.Wait(ReplyTimeout))
            {
                pending.TryRemove(id, out _);
                throw new CommunicationException($"No reply to {operation} within {ReplyTimeout}.");
            }
            return reply.Task.GetAwaiter().GetResult();
        }

        public void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            stream.Dispose();
            foreach (var id in pending.Keys)
                if (pending.TryRemove(id, out var reply))
                    reply.TrySetException(new CommunicationException("The pipe was closed before the reply came."));
            Closed?.Invoke(this);
        }

        /// <summary>A value as the DataContract XML of its declared type; null gives a nil element.</summary>
        public static string ToXml(object value, Type declaredType)
        {
            var buffer = new MemoryStream();
            new DataContractSerializer(declaredType).WriteObject(buffer, value);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static string ToXml(object value) => ToXml(value, value?.GetType() ?? typeof(object));

        public static object FromXml(string xml, Type declaredType)
        {
            if (xml == null)
                return null;
            return new DataContractSerializer(declaredType).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        void Send(byte kind, int id, string text, string[] arguments)
        {
            var frame = new MemoryStream();
            using (var writer = new BinaryWriter(frame, Encoding.UTF8, true))
            {
                writer.Write(kind);
                writer.Write(id);
                WriteText(writer, text);
                writer.Write(arguments.Length);
                foreach (var argument in arguments)
                    WriteText(writer, argument);
            }

            try
            {
                lock (writeLock)
                {
                    stream.Write(BitConverter.GetBytes((int)frame.Length), 0, 4);
                    frame.WriteTo(stream);
                    stream.Flush();
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
                Close();
                throw new CommunicationException("The pipe is broken.", exception);
            }
        }

        static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null)
                writer.Write(text);
        }

        static string ReadText(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;

        void ReadLoop()
        {
            try
            {
                var header = new byte[4];
                while (IsOpen && ReadFully(header))
                {
                    var length = BitConverter.ToInt32(header, 0);
                    if (length < 0 || length > maxReceivedMessageSize)
                        throw new CommunicationException($"A message of {length} bytes exceeds MaxReceivedMessageSize.");
                    var body = new byte[length];
                    if (!ReadFully(body))
                        break;
                    Receive(new BinaryReader(new MemoryStream(body), Encoding.UTF8));
                }
            }
            catch (Exception)
            {
                // A broken or closed pipe ends the connection; pending calls fail below.
            }
            Close();
        }

        bool ReadFully(byte[] buffer)
        {
            for (var offset = 0; offset < buffer.Length;)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }

        void Receive(BinaryReader reader)
        {
            var kind = reader.ReadByte();
            var id = reader.ReadInt32();
            var text = ReadText(reader);
            var arguments = new string[reader.ReadInt32()];
            for (var i = 0; i < arguments.Length; i++)
                arguments[i] = ReadText(reader);

            if (kind == Reply || kind == Fault)
            {
                if (pending.TryRemove(id, out var reply))
                {
                    // Where WCF hands the caller a FaultException for an error in the service,
                    // this end fails the waiting call with a plain CommunicationException that
                    // holds only the far end's message text.
                    if (kind == Reply)
                        reply.TrySetResult(text);
                    else
                        reply.TrySetException(new CommunicationException(text));
                }
                return;
            }

            try
            {
                var result = handler(this, text, arguments, kind == OneWayCall);
                if (kind == TwoWayCall)
                    Send(Reply, id, result, new string[0]);
            }
            catch (Exception exception)
            {
                // A one-way call has no reply to carry the fault; the far end never waits for it.
                if (kind == TwoWayCall)
                    Send(Fault, id, (exception.InnerException ?? exception).Message, new string[0]);
            }
        }
    }
}
