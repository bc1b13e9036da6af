using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.Workflows;

namespace HarePoint.WorkflowManagement.Legacy
{
    public abstract class WorkflowPackage
    {
        public WorkflowDetails Details { get; protected set; }
       
        /// <summary>
        /// returns the number of actions within this package
        /// </summary>
        public int GetWorkflowActionsCount()
        {
            var count = 0;
            foreach (var file in GetFiles())
            {
                if (!file.FileName.EndsWith(".xoml"))
                    continue;

                // load the package file
                using (var readStream = file.GetReadStream())
                using (var reader = new StreamReader(readStream))
                {
                    // count all custom actions + only built-in actions not in blacklist
                    count += GetXomlWorklfowActionsCount(reader.ReadToEnd());
                }
            }
            return count;
        }

        /// <summary>
        /// counts the actions in a workflow, leaving out Nintex built-in actions except the ones in our white list
        /// </summary>
        private static int GetXomlWorklfowActionsCount(string xoml)
        {
            var list = new WorkflowActionCollection(xoml);
            return list.Cast<WorkflowAction>().Where(act => !act.IsBuiltin || BuiltInActions.IsCountableBuiltIn(act.ClassName)).Count();
        }

        /// <summary>
        /// The fields used in the exported workflows
        /// </summary>
        public abstract WorkflowContentTypeField[] AssociationColumns { get; }

        /// <summary>
        /// The content type associated with this workflow (for reusable content type workflows)
        /// </summary>
        public abstract WorkflowContentType ContentType { get; }

        /// <summary>
        /// Content types that can be approved by this workflow
        /// </summary>
        public abstract IEnumerable<WorkflowContentType> ApprovalContentTypes { get; }

        /// <summary>
        /// All fields (internal name) used in this workflow
        /// </summary>
        public abstract XomlFieldDictionary Fields { get; }

        /// <summary>
        /// All lists ids and names used in this workflow
        /// </summary>
        public abstract Dictionary<Guid, string> Lists { get; }

        /// <summary>
        /// URL of the source site where the workflow package was exported
        /// </summary>
        public abstract string Source { get; }

        /// <summary>
        /// Enumerator of workflow package files
        /// </summary>
        public abstract IEnumerable<WorkflowPackageFile> GetFiles();
    }

    public class WorkflowPackageCollection : List<WorkflowPackage>
    {
    }
}
