namespace HarePoint.UserCatalog
{
    /// <summary>A user property the catalog shows: an Active Directory attribute ("AD:…") or a SharePoint field ("SP:…").</summary>
    public class Property
    {
        public string DisplayName { get; set; }
        public string PropertyInternalID { get; set; }
        public string PropertyType { get; set; }
        public string PropertyName { get; set; }
        public string NameAdditionalProperty { get; set; }
    }
}
