namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// The User Catalog's XmlSerilizeUtility, under the name Custom Alerts' code uses.
    /// </summary>
    public class XmlSerilizeUtility : HarePoint.UserCatalog.XmlSerilizeUtility
    {
    }
}
