// Stand-in for System.Web.Hosting.HostingEnvironment.Impersonate() (System.Web), which Mono's System.Web does not implement.
// Its only effect that matters here is the identity of directory access, which this stand-in defines: the process already
// runs as the application's identity (the farm's service account for the directory), so there is nothing to revert.
// The parts' calls are pointed here at build (DirectoryServices.targets); Mono's HostingEnvironment keeps the rest.
// Not Microsoft's code.
using System.Runtime.CompilerServices;
using DirectoryServices;

namespace System.Web.Hosting
{
    /// <summary>The members of System.Web's HostingEnvironment that Mono lacks.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemWeb)]
    public static class HostingEnvironment
    {
        /// <summary>Runs as the application's identity until disposed: the process's own, so the context reverts nothing.</summary>
        public static IDisposable Impersonate()
        {
            return new ImpersonationContext();
        }

        private sealed class ImpersonationContext : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
