// Stand-in for the OPC classic .NET API (namespaces Opc, OpcCom, OpcRcw) that 011 names. It holds
// only the members 011 calls, written from those callers: a factory that makes a server object for
// a URL, the result codes and the exceptions the callers catch.
using System;

namespace Opc
{
    public interface IServer : IDisposable
    {
    }

    /// <summary>Makes the server object for a URL; a subclass says how.</summary>
    public class Factory
    {
        public Factory(Type systemType, bool useRemoting)
        {
        }

        public virtual IServer CreateInstance(URL url, ConnectData connectData)
        {
            return null;
        }
    }

    /// <summary>A server address, scheme://host/path.</summary>
    public class URL
    {
        /// <summary>
        /// scheme://host/path, or scheme://path for a server on this machine (as 011 writes
        /// "opcae://" and the server's name, which its factory reads back as the path).
        /// </summary>
        public URL(string url)
        {
            int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            Scheme = url.Substring(0, schemeEnd);
            string rest = url.Substring(schemeEnd + 3);
            int slash = rest.IndexOf('/');
            HostName = slash < 0 ? "localhost" : rest.Substring(0, slash);
            Path = slash < 0 ? rest : rest.Substring(slash + 1);
        }

        public string Scheme { get; private set; }
        public string HostName { get; private set; }
        public string Path { get; private set; }

        public override string ToString()
        {
            return Scheme + "://" + HostName + "/" + Path;
        }
    }

    public class ConnectData
    {
    }

    public class ResultID
    {
        public static readonly ResultID S_OK = new ResultID(0);
        public static readonly ResultID E_FAIL = new ResultID(unchecked((int)0x80004005));

        public ResultID(int code)
        {
            Code = code;
        }

        public int Code { get; private set; }

        public bool Succeeded()
        {
            return Code >= 0;
        }

        public bool Failed()
        {
            return Code < 0;
        }

        public override string ToString()
        {
            return string.Format("0x{0:X8}", Code);
        }
    }

    public class ResultIDException : ApplicationException
    {
        public ResultIDException(ResultID result, string message)
            : base(message)
        {
            Result = result;
        }

        public ResultID Result { get; private set; }
    }

    public class ConnectFailedException : ResultIDException
    {
        public ConnectFailedException(string message)
            : base(ResultID.E_FAIL, message)
        {
        }
    }

    public class NotConnectedException : ApplicationException
    {
        public NotConnectedException()
            : base("The server is not connected.")
        {
        }
    }

    public class AccessDeniedException : ApplicationException
    {
        public AccessDeniedException(string message)
            : base(message)
        {
        }
    }
}

namespace OpcRcw.Ae
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The COM object a system hands back for its alarms-and-events server (the DBClient
    /// stand-in's): it says which system it stands for.
    /// </summary>
    [ComImport, Guid("65168851-5783-11D1-84A0-00608CB8A7E9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCEventServer
    {
        [PreserveSig]
        int GetSystem([MarshalAs(UnmanagedType.LPWStr)] out string systemsXml, [MarshalAs(UnmanagedType.LPWStr)] out string system, out int serverType);
    }
}

namespace OpcRcw.Da
{
    public interface IOPCServer
    {
    }

    public interface IOPCBrowse
    {
    }

    public interface IOPCItemIO
    {
    }

    public interface IOPCItemProperties
    {
    }
}

namespace OpcCom.Da
{
    public class Server : Opc.IServer
    {
        public Server(Opc.URL url, object server)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace OpcCom.Da20
{
    public class Server : Opc.IServer
    {
        public Server(Opc.URL url, object server)
        {
        }

        public void Dispose()
        {
        }
    }
}
