using System;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Something that can be migrated (a workflow, list, column, content type): read from a site through
    /// <see cref="Context"/> or from a package through <see cref="ZipFile"/>, and saved into a package.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class MigrationItem
    {
        private Guid _sourceWebId;

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationItem"/> class that is not bound to a site.
        /// </summary>
        protected MigrationItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationItem"/> class read from a site.
        /// </summary>
        /// <param name="context">The context of the source site.</param>
        protected MigrationItem(ClientContextEx context)
        {
            Context = context;
        }

        /// <summary>
        /// Occurs while the item is being saved: percent done and, when it changes, the step's text.
        /// </summary>
        public event Action<int, string> SerializeProgress;

        /// <summary>
        /// Gets the context of the source site, or null when the item was loaded from a package.
        /// </summary>
        public ClientContextEx Context { get; private set; }

        /// <summary>
        /// Gets the package the item was loaded from, or null when it was read from a site.
        /// </summary>
        public ZipFile ZipFile { get; protected set; }

        /// <summary>
        /// Gets the ID of the site the item was read from.
        /// </summary>
        [DataMember]
        public Guid SourceWebId
        {
            get
            {
                if (_sourceWebId == Guid.Empty && Context != null)
                {
                    var web = Context.Web;
                    Context.Execute(() => Context.Load(web, w => w.Id));
                    _sourceWebId = web.Id;
                }

                return _sourceWebId;
            }
            private set
            {
                _sourceWebId = value;
            }
        }

        /// <summary>
        /// Gets the ID of the item on its source site.
        /// </summary>
        public abstract Guid Id { get; }

        /// <summary>
        /// Saves the item into a package.
        /// </summary>
        /// <param name="zip">The package.</param>
        /// <param name="folder">The folder of the package to save the item into.</param>
        /// <param name="options">What to save.</param>
        public abstract void Serialize(IStorage zip, string folder, SaveOptions options);

        /// <summary>
        /// Reports the progress of <see cref="Serialize"/>.
        /// </summary>
        protected void OnSerializeProgress(int percent, string message)
        {
            var handler = SerializeProgress;
            if (handler != null)
            {
                handler(percent, message);
            }
        }
    }
}
