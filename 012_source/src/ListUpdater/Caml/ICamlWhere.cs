using System.Xml.Linq;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// The Where part of a CAML query.
    /// </summary>
    public interface ICamlWhere
    {
        XElement ToWhereXml();
    }
}
