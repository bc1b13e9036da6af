/*
 * Contract for a property value that can convert itself into each concrete value class and be
 * compared for equality with other IPropertyValue instances.
 */
using System;

namespace HarePoint.SelfService.PropertyValueTypes
{
  /// <summary>
  /// The twelve DoCast methods each return one concrete value class, and Equals accepts any
  /// IPropertyValue, so each implementer decides how values of different kinds compare.
  /// </summary>
  public interface IPropertyValue : IEquatable<IPropertyValue>
  {
    BooleanPropertyValue DoCastToBooleanPropertyValue();
    
    CountryPropertyValue DoCastToCountryPropertyValue();
    
    DatePropertyValue DoCastToDatePropertyValue();

    DateTimePropertyValue DoCastToDateTimePropertyValue();

    DNPropertyValue DoCastToDNPropertyValue();

    IntegerPropertyValue DoCastToIntegerPropertyValue();
    
    MultiChoicePropertyValue DoCastToMultiChoicePropertyValue();

    NumberPropertyValue DoCastToNumberPropertyValue();

    PhotoPropertyValue DoCastToPhotoPropertyValue();

    TextPropertyValue DoCastToTextPropertyValue();

    UrlPropertyValue DoCastToUrlPropertyValue();

    UserPropertyValue DoCastToUserPropertyValue();
  }
}
