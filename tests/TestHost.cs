using System;
using System.IO;
using SPHost;

namespace Enterprise.Tests
{
    /// <summary>
    /// Starts the host on a web root of the test's own: a copy of the tests' output folder, whose web.config the test may change.
    /// </summary>
    internal static class TestHost
    {
        private static readonly string Roots = Path.Combine(Path.GetTempPath(), "enterprise-tests-" + Environment.UserName);

        static TestHost()
        {
            if (Directory.Exists(Roots))
            {
                Directory.Delete(Roots, true);
            }
        }

        public static Host Start()
        {
            return Start((Action<string>)null);
        }

        public static Host Start(Func<string, string> editWebConfig)
        {
            return Start(root => File.WriteAllText(Path.Combine(root, "web.config"), editWebConfig(File.ReadAllText(Path.Combine(root, "web.config")))));
        }

        /// <summary>Starts the host on a copy of the tests' output folder, which <paramref name="prepare"/> may change first.</summary>
        public static Host Start(Action<string> prepare)
        {
            string root = Path.Combine(Roots, Guid.NewGuid().ToString("N"));
            Copy(AppDomain.CurrentDomain.BaseDirectory, root);
            if (prepare != null)
            {
                prepare(root);
            }

            Environment.SetEnvironmentVariable("SHAREPOINT_FARM_FILE", Path.Combine(root, "sharepoint.farm"));
            return Host.Start(root);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }

            foreach (string directory in Directory.GetDirectories(from))
            {
                Copy(directory, Path.Combine(to, Path.GetFileName(directory)));
            }
        }
    }
}
