namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// The Scope attribute of a CAML View element.
    /// </summary>
    public enum CamlQueryScope
    {
        Default,
        Recursive,
        RecursiveAll,
        FilesOnly
    }
}
