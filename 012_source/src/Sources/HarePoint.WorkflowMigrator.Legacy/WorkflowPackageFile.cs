/*
 * Base for files in a workflow package: a file name plus a read stream that subclasses provide.
 */
using System.IO;

namespace HarePoint.WorkflowManagement.Legacy
{
    public abstract class WorkflowPackageFile
    {
        public WorkflowPackageFile(string filename)
        {
            FileName = filename;
        }

        public string FileName { get; protected set; }

        public abstract Stream GetReadStream();
    }
}
