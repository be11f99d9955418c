// Stand-in for WCF's DuplexChannelFactory<T> over named pipes (see Contracts.cs). CreateChannel
// hands out a proxy for the service contract: each call goes to the far end with its arguments
// serialized by DataContractSerializer for the declared parameter types, and calls arriving from
// the far end are dispatched to the callback object through the contract's CallbackContract.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    /// <summary>
    /// Unlike WCF's DuplexChannelFactory, which accepts any Binding, this one casts the binding to
    /// NetNamedPipeBinding in its constructor, so any other binding throws InvalidCastException
    /// there. Close here aborts every channel it made, where WCF closes them in an orderly way.
    /// </summary>
    public class DuplexChannelFactory<TChannel>
    {
        readonly object callbackInstance;
        readonly NetNamedPipeBinding binding;
        readonly EndpointAddress address;
        readonly List<ChannelProxy> channels = new List<ChannelProxy>();

        public DuplexChannelFactory(object callbackInstance, Binding binding, EndpointAddress remoteAddress)
        {
            this.callbackInstance = callbackInstance;
            this.binding = (NetNamedPipeBinding)binding;
            address = remoteAddress;
        }

        public TChannel CreateChannel()
        {
            var channel = new ChannelProxy(typeof(TChannel), callbackInstance, binding, address);
            lock (channels)
                channels.Add(channel);
            return (TChannel)channel.GetTransparentProxy();
        }

        public void Close()
        {
            Abort();
        }

        public void Abort()
        {
            lock (channels)
            {
                foreach (var channel in channels)
                    channel.Abort();
                channels.Clear();
            }
        }
    }

    /// <summary>The proxy behind a channel: it connects on the first call, as WCF opens a channel.</summary>
    sealed class ChannelProxy : RealProxy, IRemotingTypeInfo
    {
        /// <summary>
        /// A connect attempt waits one second here, where WCF's default open timeout is one minute,
        /// so an endpoint that is not yet listening fails the first call almost at once with
        /// CommunicationException.
        /// </summary>
        const int ConnectTimeoutMilliseconds = 1000;

        readonly Type contract;
        readonly Type callbackContract;
        readonly object callbackInstance;
        readonly NetNamedPipeBinding binding;
        readonly EndpointAddress address;
        readonly object sync = new object();
        PipeConnection connection;
        bool aborted;

        public ChannelProxy(Type contract, object callbackInstance, NetNamedPipeBinding binding, EndpointAddress address) : base(contract)
        {
            this.contract = contract;
            callbackContract = contract.GetCustomAttribute<ServiceContractAttribute>()?.CallbackContract;
            this.callbackInstance = callbackInstance;
            this.binding = binding;
            this.address = address;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) => fromType.IsAssignableFrom(contract) || fromType == typeof(IClientChannel);

        public void Abort()
        {
            lock (sync)
            {
                aborted = true;
                connection?.Close();
            }
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            try
            {
                if (method.DeclaringType == typeof(IClientChannel))
                {
                    Abort();
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
                }

                var operation = method.GetCustomAttribute<OperationContractAttribute>();
                if (operation == null)
                    throw new InvalidOperationException($"{method.Name} is not an operation of {contract.Name}.");

                var parameters = method.GetParameters();
                var arguments = parameters.Select((p, i) => PipeConnection.ToXml(call.Args[i], p.ParameterType)).ToArray();
                var result = Connect().Call(operation.Name ?? method.Name, operation.IsOneWay, arguments);
                var value = method.ReturnType == typeof(void) || operation.IsOneWay ? null : PipeConnection.FromXml(result, method.ReturnType);
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception exception)
            {
                return new ReturnMessage(exception, call);
            }
        }

        PipeConnection Connect()
        {
            lock (sync)
            {
                if (aborted || (connection != null && !connection.IsOpen))
                    throw new CommunicationObjectFaultedException($"The channel to {address.Uri} is closed.");
                if (connection != null)
                    return connection;

                var stream = new NamedPipeClientStream(".", address.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(ConnectTimeoutMilliseconds);
                }
                catch (Exception exception) when (exception is TimeoutException || exception is IOException)
                {
                    stream.Dispose();
                    throw new CommunicationException($"There was no endpoint listening at {address.Uri}.", exception);
                }
                return connection = new PipeConnection(stream, Dispatch, binding.MaxReceivedMessageSize);
            }
        }

        /// <summary>Runs a call from the far end on the callback object.</summary>
        string Dispatch(PipeConnection from, string operation, string[] arguments, bool isOneWay)
        {
            var method = callbackContract?.GetMethods().FirstOrDefault(m => (m.GetCustomAttribute<OperationContractAttribute>()?.Name ?? m.Name) == operation);
            if (method == null)
                throw new InvalidOperationException($"The callback contract has no operation {operation}.");

            var parameters = method.GetParameters();
            if (arguments.Length != parameters.Length)
                throw new InvalidOperationException($"{operation} takes {parameters.Length} arguments, not {arguments.Length}.");
            var values = parameters.Select((p, i) => PipeConnection.FromXml(arguments[i], p.ParameterType)).ToArray();
            var result = method.Invoke(callbackInstance, values);
            return method.ReturnType == typeof(void) ? null : PipeConnection.ToXml(result, method.ReturnType);
        }
    }
}
