/*
 * Settable pattern string paired with a settable error message text.
 */
using JetBrains.Annotations;

namespace HarePoint.SelfService.PropertyTypes
{
  public interface IRegexValidable
  {
    string Regex { get; set; }


    string RegexErrorMessage { get; set; }
  }
}
