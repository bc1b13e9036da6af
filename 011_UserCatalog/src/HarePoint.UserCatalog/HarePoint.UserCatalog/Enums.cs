namespace HarePoint.UserCatalog
{
    /// <summary>How the catalog groups its tree; kept by name in the property bag and the selection cookie.</summary>
    public enum UserCatalogViewType
    {
        Site = 0,
        OrganizationUnit = 1,
        Alphabetical = 2
    }

    /// <summary>Where the catalog's users come from.</summary>
    public enum UserListSource
    {
        Site,
        Containers,
        Both
    }

    /// <summary>How the search text matches a display name; kept by name.</summary>
    public enum SearchType
    {
        DispayNameStartWithValue,
        DispayNameEndWithValue,
        DisplayNameContainsValue
    }

    /// <summary>Whether the user filter shows the catalog to the users it names or to all others.</summary>
    public enum UserFilterType
    {
        Include,
        Exclude
    }
}
