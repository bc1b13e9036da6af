/*
 * Builds a data-contract model of a client-object-model form, keeping its form type as a number,
 * its Id and, for .aspx pages only, a file item built from the form's server-relative URL.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using SPForm = Microsoft.SharePoint.Client.Form;

namespace HarePoint.WorkflowManagement.Lists
{
    [DataContract(Namespace = "")]
    [DebuggerDisplay("Title = {File.FileName}")]
    public class Form
    {
        public Form(ListItem list, SPForm form, ClientContextEx context)
        {
            // The enum is stored as its integer value, so it serializes as a plain number.
            this.FormType = (int)form.FormType;
            this.Id = form.Id;

            var url = form.ServerRelativeUrl;
            var extension = Path.GetExtension(url);

            // Only .aspx forms get a File; any other extension leaves File null, so callers must
            // handle a form without a file.
            switch (extension)
            {
                case ".aspx":
                    this.File = new HtmlFormFileItem(list, context, url.GetFileName(), url);
                    break;
                default:
                    break;
            }
        }

        [DataMember]
        public FormFileItem File { get; internal set; }

        [DataMember]
        public int FormType { get; internal set; }

        [DataMember]
        public System.Guid Id { get; internal set; }
    }

    public class FormCollection : System.Collections.Generic.List<Form>
    {
        public FormCollection()
        {
        }
    }
}
