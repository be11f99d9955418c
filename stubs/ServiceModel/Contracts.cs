// Stand-in for the parts of WCF (System.ServiceModel) that the project calls, and for the
// RGiesecke.DllExport attribute. Mono's own WCF cannot open a duplex net.pipe channel and the
// UnmanagedExports package is not served, so these types carry the same names and members and do
// the work over System.IO.Pipes (see PipeConnection.cs and DuplexChannelFactory.cs).
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace System.ServiceModel
{
    /// <summary>Marks a service contract; CallbackContract names the interface the far end may call back.</summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceContractAttribute : Attribute
    {
        public Type CallbackContract { get; set; }
    }

    /// <summary>Marks an operation; Name is its name on the wire, IsOneWay sends it without waiting for a reply.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
        public string Name { get; set; }
        public bool IsOneWay { get; set; }
    }

    public enum NetNamedPipeSecurityMode
    {
        None,
        Transport
    }

    /// <summary>The named-pipe binding; MaxReceivedMessageSize bounds every message the channel reads.</summary>
    public class NetNamedPipeBinding : Channels.Binding
    {
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
            SecurityMode = securityMode;
        }

        public NetNamedPipeSecurityMode SecurityMode { get; }
        public long MaxReceivedMessageSize { get; set; } = 65536;
        public int MaxBufferSize { get; set; } = 65536;
    }

    /// <summary>An endpoint such as net.pipe://localhost/Name: the pipe's name is the path.</summary>
    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; }

        internal string PipeName => Uri.AbsolutePath.Trim('/');
    }

    public interface IClientChannel
    {
        void Abort();
    }

    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        // The proxy's return message crosses the remoting layer, which serializes the exception.
        protected CommunicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class CommunicationObjectFaultedException : CommunicationException
    {
        public CommunicationObjectFaultedException(string message) : base(message)
        {
        }

        protected CommunicationObjectFaultedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

namespace System.ServiceModel.Channels
{
    public abstract class Binding
    {
    }
}

namespace RGiesecke.DllExport
{
    /// <summary>
    /// Names a static method as a native export. The export is real only on Windows, where the
    /// UnmanagedExports build step writes it; here the host stand-ins find the method by this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName, CallingConvention callingConvention)
        {
            ExportName = exportName;
            CallingConvention = callingConvention;
        }

        public string ExportName { get; }
        public CallingConvention CallingConvention { get; }
    }
}
