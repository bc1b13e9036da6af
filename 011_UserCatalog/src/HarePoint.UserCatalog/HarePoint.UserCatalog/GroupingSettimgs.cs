using System;

namespace HarePoint.UserCatalog
{
    /// <summary>The default grouping of the catalog and whether its users may change it, kept as "Group;Allow".</summary>
    public class GroupingSettimgs
    {
        public UserCatalogViewType DefaultGroup { get; set; }
        public bool AllowChangeGrouping { get; set; }

        public GroupingSettimgs()
        {
            DefaultGroup = UserCatalogViewType.Site;
            AllowChangeGrouping = true;
        }

        public GroupingSettimgs(string serialized)
            : this()
        {
            string[] parts = serialized.Split(';');
            DefaultGroup = (UserCatalogViewType)Enum.Parse(typeof(UserCatalogViewType), parts[0]);
            if (parts.Length > 1)
            {
                AllowChangeGrouping = Convert.ToBoolean(parts[1]);
            }
        }

        public override string ToString()
        {
            return string.Format("{0};{1}", DefaultGroup, AllowChangeGrouping);
        }
    }
}
