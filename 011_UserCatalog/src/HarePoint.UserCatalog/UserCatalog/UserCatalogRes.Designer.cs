namespace HarePoint.UserCatalog.UserCatalog
{
  /// <summary>
  ///   A strongly-typed resource class, for looking up localized strings, etc.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  internal class UserCatalogRes
  {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;

    internal UserCatalogRes()
    {
    }

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals((object) UserCatalogRes.resourceMan, (object) null))
        {
          global::System.Resources.ResourceManager resourceManager = new global::System.Resources.ResourceManager("HarePoint.UserCatalog.UserCatalog.UserCatalogRes", typeof (UserCatalogRes).Assembly);
          UserCatalogRes.resourceMan = resourceManager;
        }
        return UserCatalogRes.resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture
    {
      get
      {
        return UserCatalogRes.resourceCulture;
      }
      set
      {
        UserCatalogRes.resourceCulture = value;
      }
    }

    internal static string OUSearchText
    {
      get
      {
        return UserCatalogRes.ResourceManager.GetString("OUSearchText", UserCatalogRes.resourceCulture);
      }
    }

    internal static string RadioBtnItem_Alphabetical
    {
      get
      {
        return UserCatalogRes.ResourceManager.GetString("RadioBtnItem_Alphabetical", UserCatalogRes.resourceCulture);
      }
    }

    internal static string RadioBtnItem_Organization
    {
      get
      {
        return UserCatalogRes.ResourceManager.GetString("RadioBtnItem_Organization", UserCatalogRes.resourceCulture);
      }
    }

    internal static string RadioBtnItem_Site
    {
      get
      {
        return UserCatalogRes.ResourceManager.GetString("RadioBtnItem_Site", UserCatalogRes.resourceCulture);
      }
    }

    internal static string xmlProperties
    {
      get
      {
        return UserCatalogRes.ResourceManager.GetString("xmlProperties", UserCatalogRes.resourceCulture);
      }
    }
  }
}
