using System;
using System.IO;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    ///     Represents file in Workflows library
    /// </summary>
    [DataContract]
    public class WorkflowFile : MigrationItem
    {
        private readonly Guid _id = Guid.NewGuid();
        private ClientContextEx _context;
        private WorkflowItem _item;
        private String _serverRelativeUrl;

        /// <summary>
        ///     Initializes a new instance of the WorkflowFile class.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="context"></param>
        /// <param name="file"></param>
        public WorkflowFile(WorkflowItem item, ClientContextEx context, File file)
        {
            if (context == null) 
                throw new ArgumentNullException("context");
            if (file == null)
                throw new ArgumentNullException("file");

            _serverRelativeUrl = file.ServerRelativeUrl;
            _context = context;

            InitInstance(item, file.Name);
        }

        /// <summary>
        ///     Returns child migration items.
        /// </summary>
        public override MigrationItem[] Children
        {
            get
            {
                return new MigrationItem[0];
            }
        }

        public string FileName { get; private set; }

        public override Guid Id
        {
            get { return _id; }
        }

        /// <summary>
        ///     Returns WorkflowItem related to current file.
        /// </summary>
        public WorkflowItem Item
        {
            get { return _item; }
        }

        /// <summary>
        ///     Retrieves document conten stream for current file
        /// </summary>
        /// <returns></returns>
        public virtual Stream GetContentReadStream()
        {
            if (_context != null)
                return AuthorDll.GetDocument(_context, _serverRelativeUrl);

            throw new InvalidOperationException("Could not get file content. Object is not initialized.");
        }

        /// <summary>
        ///     Initialize current instance
        /// </summary>
        /// <param name="item"></param>
        /// <param name="filename"></param>
        private void InitInstance(WorkflowItem item, string filename)
        {
            if (!String.IsNullOrEmpty(FileName))
                throw new InvalidOperationException("This instance has already been initialized.");

            if (String.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (item == null)
                throw new ArgumentNullException("item");

            FileName = filename;
            _item = item;
        }
    }
}
