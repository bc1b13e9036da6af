using System.IO;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Stream helpers.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies the rest of the stream to <paramref name="target"/>.
        /// </summary>
        public static void CopyToStream(this Stream source, Stream target)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
            }
        }
    }
}
