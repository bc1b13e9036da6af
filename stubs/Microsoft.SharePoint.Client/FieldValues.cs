// Stand-in for SharePoint's client object model (CSOM): lookup, user and URL field values. Not the real product.
namespace Microsoft.SharePoint.Client
{
    /// <summary>The value of a lookup field: the looked-up item's id and value.</summary>
    public class FieldLookupValue : ClientValueObject
    {
        public int LookupId { get; set; }

        public string LookupValue { get; internal set; }
    }

    /// <summary>The value of a user field.</summary>
    public class FieldUserValue : FieldLookupValue
    {
        public string Email { get; internal set; }

        /// <summary>A value naming the user by login (the server resolves it).</summary>
        public static FieldUserValue FromUser(string userName)
        {
            return new FieldUserValue { LookupId = -1, LookupValue = userName };
        }
    }

    /// <summary>The value of a hyperlink or picture field.</summary>
    public class FieldUrlValue : ClientValueObject
    {
        public string Url { get; set; }

        public string Description { get; set; }
    }
}
