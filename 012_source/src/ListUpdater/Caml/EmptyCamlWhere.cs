/*
 * A StringCamlWhere subclass that adds nothing, used by CamlGetItemsWithAcceptor as its where
 * clause.
 */
namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    internal class EmptyCamlWhere : StringCamlWhere
    {
    }
}
