/*
 * Bit flags for binding options; each value is a distinct power of two, so they combine with
 * bitwise OR.
 */
using System;
using System.DirectoryServices.ActiveDirectory;

namespace System.DirectoryServices.AccountManagement
{
  [Flags]
  public enum ContextOptions
  {
    Negotiate = 0x01,
    SimpleBind = 0x02,
    SecureSocketLayer = 0x04,
    Signing = 0x08,
    Sealing = 0x10,
    ServerBind = 0x20
  }
}
