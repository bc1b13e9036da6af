using System;
using System.Linq;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement.ZipPackage
{
    public static class ZipFileExtension
    {
        /// <summary>
        ///     Lists files with the specified prefix.
        /// </summary>
        /// <param name="zip">Manipulated <see cref="ZipFile" />.</param>
        /// <param name="prefix">Searched prefix.</param>
        /// <returns>Array of files with given <paramref name="prefix" />.</returns>
        public static string[] GetFilenamesStaringWith(this ZipFile zip, string prefix)
        {
            return zip.EntryFileNames.Where(filename => filename.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }
}
