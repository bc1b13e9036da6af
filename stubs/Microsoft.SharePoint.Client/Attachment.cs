// Stand-in for SharePoint's client object model (CSOM): list item attachments. Not the real product.
using System;
using System.IO;

namespace Microsoft.SharePoint.Client
{
    /// <summary>An attachment of a list item (its file name within the item's attachments).</summary>
    public class Attachment : ClientObject
    {
        private readonly AttachmentCollection owner;
        private string fileName;

        internal Attachment(ClientRuntimeContext context, AttachmentCollection owner, string fileName)
            : base(context, () => fileName)
        {
            this.owner = owner;
            this.fileName = fileName;
        }

        public string FileName
        {
            get { return fileName; }
        }

        public string ServerRelativeUrl
        {
            get { return owner.Read<SPAttachmentCollection>().UrlPrefix + fileName; }
        }

        public void DeleteObject()
        {
            AddAction(() => owner.Server<SPAttachmentCollection>().DeleteNow(fileName));
        }
    }

    /// <summary>The attachments of a list item.</summary>
    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        internal AttachmentCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Adds an attachment to the item.</summary>
        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            byte[] content;
            using (var buffer = new MemoryStream())
            {
                attachmentCreationInfo.ContentStream.CopyTo(buffer);
                content = buffer.ToArray();
            }

            string name = attachmentCreationInfo.FileName;
            AddAction(() => Server<SPAttachmentCollection>().Add(name, content));
            return new Attachment(Context, this, name);
        }

        protected internal override Attachment CreateItem(object serverItem)
        {
            return new Attachment(Context, this, (string)serverItem);
        }
    }

    /// <summary>The name and content of an attachment to add.</summary>
    public class AttachmentCreationInformation : ClientValueObject
    {
        public string FileName { get; set; }

        public Stream ContentStream { get; set; }
    }
}
