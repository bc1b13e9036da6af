namespace HarePoint.Script.Serialization
{
    /// <summary>
    /// Converts objects to JSON for the pages' client scripts: ASP.NET's serializer.
    /// </summary>
    public class JavaScriptSerializer : System.Web.Script.Serialization.JavaScriptSerializer
    {
    }
}
