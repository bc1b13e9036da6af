/*
 * Defines attribute classes that mark code for static analysis and for ASP.NET MVC and Razor
 * tooling. They have no run-time behaviour beyond holding their constructor arguments. Most are
 * empty markers, and their AttributeUsage alone decides where they may be applied. A few store one
 * value in a read-only property, and only LocalizationRequiredAttribute overrides equality.
 */
using System;

namespace JetBrains.Annotations {
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class LocalizationRequiredAttribute : Attribute {
    /// <summary>
    /// The parameterless form means localization is required, because it chains to the bool
    /// constructor with true.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true)
    { }

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    [UsedImplicitly]
    public bool Required { get; private set; }

    /// <summary>
    /// Two instances are equal when the other object is also a LocalizationRequiredAttribute with
    /// the same Required value. A null or any other type gives false.
    /// </summary>
    public override bool Equals(object obj)
    {
      var attribute = obj as LocalizationRequiredAttribute;
      return attribute != null && attribute.Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute {
    /// <summary>
    /// formatParameterName names the parameter of the decorated method or constructor that holds
    /// the composite format string.
    /// </summary>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      FormatParameterName = formatParameterName;
    }
    [UsedImplicitly]
    public string FormatParameterName { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public sealed class InvokerParameterNameAttribute : Attribute {
    public InvokerParameterNameAttribute()
    { }
  }

  /// <summary>
  /// Applied to itself, so this attribute may only decorate classes that derive from Attribute.
  /// AllowMultiple lets one class list several required bases, and each instance holds its single
  /// type in a one-element BaseTypes array.
  /// </summary>
  [BaseTypeRequired(typeof(Attribute))]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  public sealed class BaseTypeRequiredAttribute : Attribute {
    public BaseTypeRequiredAttribute(Type baseType)
    {
      BaseTypes = new[] { baseType };
    }

    public Type[] BaseTypes { get; private set; }
  }

  [MeansImplicitUse]
  public sealed class PublicAPIAttribute : Attribute {
    public PublicAPIAttribute()
    { }

    public PublicAPIAttribute(string comment)
    { }
  }

  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute {
    public InstantHandleAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : Attribute {
    public PureAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute {
    public AspMvcMasterAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute {
    public AspMvcModelTypeAttribute()
    { }
  }

  /// <summary>
  /// Unlike the other MVC markers, this one and AspMvcViewAttribute derive from
  /// PathReferenceAttribute rather than directly from Attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute {
    public AspMvcPartialViewAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute {
    public AspMvcSupressViewErrorAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute {
    public AspMvcDisplayTemplateAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute {
    public AspMvcEditorTemplateAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute {
    public AspMvcViewAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute {
    public AspMvcActionSelectorAttribute()
    { }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
  public sealed class RazorSectionAttribute : Attribute {
    public RazorSectionAttribute()
    { }
  }
}
