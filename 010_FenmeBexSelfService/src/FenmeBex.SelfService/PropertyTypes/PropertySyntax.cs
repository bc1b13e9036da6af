/*
 * Value syntaxes a property may have; Unknown is zero and the default, the rest count up from 1 in
 * declaration order.
 */
using System;
using System.Linq;

namespace HarePoint.SelfService.PropertyTypes
{
  public enum PropertySyntax
  {
    Unknown = 0,

    Boolean,
    Choice,
    Country,
    Date,
    DateNoYear,
    DateTime,
    DN,
    Integer,
    Lookup,
    MultiChoice,
    Number,
    Photo,
    RichText,
    Taxonomic,
    Text,
    Time,
    Url,
    User
  }
}
