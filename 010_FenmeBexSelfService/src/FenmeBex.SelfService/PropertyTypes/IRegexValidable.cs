using JetBrains.Annotations;

namespace FenmeBex.SelfService.PropertyTypes
{
  public interface IRegexValidable
  {
    string Regex { get; set; }


    string RegexErrorMessage { get; set; }
  }
}
