/*
 * Kind of store a context targets; Machine is zero, the default.
 */
namespace System.DirectoryServices.AccountManagement
{
  public enum ContextType
  {
    Machine = 0,
    Domain = 1,
    ApplicationDirectory = 2
  }
}
