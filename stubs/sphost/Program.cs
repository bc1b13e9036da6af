// The host example's program: `sphost VERB ...`, or `sphost run FILE` with one verb a line.
using System;

namespace SPHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Host host = Host.Start(AppDomain.CurrentDomain.BaseDirectory);
            Console.Write(host.Execute(args));
            string[] temporaryFiles = host.TemporaryFiles;
            try
            {
                host.Stop();
            }
            catch (AppDomainUnloadedException)
            {
                // The web application has ended.
            }

            foreach (string folder in temporaryFiles)
            {
                System.IO.Directory.Delete(folder, true);
            }

            return 0;
        }
    }
}
