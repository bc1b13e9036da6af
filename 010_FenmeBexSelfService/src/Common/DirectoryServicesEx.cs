namespace HarePoint.DirectoryServicesEx
{
    /// <summary>
    /// The product's additions to System.DirectoryServices. The profile form imports this namespace; it calls none of
    /// its members, so none are kept here.
    /// </summary>
    internal static class DirectoryServicesExtensions
    {
    }
}
