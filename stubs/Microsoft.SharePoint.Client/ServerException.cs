// Stand-in for SharePoint's client object model (CSOM): the exceptions of client requests and of the server. Not the real product.
using System;
using System.IO;
using System.Reflection;

namespace Microsoft.SharePoint.Client
{
    /// <summary>An error of the server while ExecuteQuery ran the queue (message, code and type name as SharePoint reports them).</summary>
    [Serializable]
    public class ServerException : Exception
    {
        internal ServerException(string message, int serverErrorCode, string serverErrorTypeName)
            : this(message, serverErrorCode, serverErrorTypeName, null)
        {
        }

        internal ServerException(string message, int serverErrorCode, string serverErrorTypeName, string serverStackTrace)
            : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
            ServerStackTrace = serverStackTrace;
        }

        public int ServerErrorCode { get; private set; }

        public string ServerErrorTypeName { get; private set; }

        public string ServerErrorValue { get; internal set; }

        public string ServerStackTrace { get; private set; }

        public object ServerErrorDetails { get; internal set; }

        public string ServerErrorTraceCorrelationId { get; internal set; }

        /// <summary>The client-side form of an exception of the server stand-in.</summary>
        internal static ServerException FromServer(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }

            var server = e as ServerException;
            if (server != null)
            {
                return server;
            }

            if (e is UnauthorizedAccessException)
            {
                return new ServerUnauthorizedAccessException(
                    "Access denied. You do not have permission to perform this action or access this resource.",
                    -2147024891,
                    "System.UnauthorizedAccessException",
                    e.StackTrace);
            }

            int code = e.HResult;
            if (e is SPException && code == -2146233088)
            {
                code = -2146232832;
            }
            else if (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                code = -2147024894;
            }

            return new ServerException(e.Message, code, e.GetType().FullName, e.StackTrace);
        }
    }

    /// <summary>Access denied on the server.</summary>
    [Serializable]
    public class ServerUnauthorizedAccessException : ServerException
    {
        internal ServerUnauthorizedAccessException(string message, int serverErrorCode, string serverErrorTypeName, string serverStackTrace)
            : base(message, serverErrorCode, serverErrorTypeName, serverStackTrace)
        {
        }
    }

    /// <summary>An error of the client request itself (not of the server).</summary>
    [Serializable]
    public class ClientRequestException : Exception
    {
        public ClientRequestException()
        {
        }

        public ClientRequestException(string message)
            : base(message)
        {
        }

        public ClientRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>A property read on the client before it was loaded.</summary>
    [Serializable]
    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException()
            : base("The property or field has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }

        public PropertyOrFieldNotInitializedException(string message)
            : base(message)
        {
        }
    }
}
