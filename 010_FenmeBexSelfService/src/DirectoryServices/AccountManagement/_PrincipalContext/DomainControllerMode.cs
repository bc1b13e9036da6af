/*
 * Controller OS levels; no member has value 1, so 0 jumps to 2.
 */
using System.DirectoryServices.ActiveDirectory;

namespace System.DirectoryServices.AccountManagement
{
  internal enum DomainControllerMode
  {
    Win2k = 0,
    Win2k3 = 2,
    WinLH = 3
  }
}
