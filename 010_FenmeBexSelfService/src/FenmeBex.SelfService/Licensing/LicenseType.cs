/*
 * Flags where None is bit one, not zero, so default(LicenseType) names no member.
 */
using System;

namespace HarePoint.Licensing
{

  [Flags]
  public enum LicenseType
  {
    None      = 0b0000_0001,
    Trial     = 0b0000_0010,
    Limited   = 0b0000_0100,
    People    = 0b0000_1000,
    Server    = 0b0001_0000,

    Multiple  = 0b0010_0000
  }
}
