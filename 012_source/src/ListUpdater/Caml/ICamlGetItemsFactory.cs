using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Creates CAML get items queries for a list.
    /// </summary>
    public interface ICamlGetItemsFactory
    {
        ICamlGetItems CreateAllItemsQuery(CamlQueryScope scope, params string[] viewFields);

        ICamlGetItems CreateAllItemsQuery(IEnumerable<string> folderServerRelativeUrl, CamlQueryScope scope, params string[] viewFields);

        ICamlGetItems CreateAllItemsQuery(IEnumerable<string> folderServerRelativeUrl, CamlQueryScope scope, int rowLimit, params string[] viewFields);

        ICamlGetItems CreateFolderQuery(string folderServerRelativeUrl, ICamlWhere camlWhere, CamlQueryScope scope, int rowLimit, params string[] viewFields);
    }
}
