// Stand-in for the exceptions of System.DirectoryServices.ActiveDirectory (System.DirectoryServices) that the parts catch or
// throw and this stand-in throws: Mono has the types, but their constructors and members throw NotImplementedException. Called
// members only. Not Microsoft's code.
using System.Runtime.CompilerServices;
using DirectoryServices;

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>A directory object (the current forest, a global catalog) was not found.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }

        public ActiveDirectoryObjectNotFoundException(string message, Type type, string name)
            : base(message)
        {
        }
    }

    /// <summary>A directory operation failed.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>A directory server could not be reached.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectoryServerDownException : Exception
    {
        public ActiveDirectoryServerDownException(string message, int errorCode, string name)
            : base(message)
        {
            HResult = errorCode;
            Name = name;
        }

        /// <summary>The server's name.</summary>
        public string Name { get; private set; }
    }
}
