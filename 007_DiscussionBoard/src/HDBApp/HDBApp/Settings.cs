/*
 * A settings subclass whose maxDeep is always 10000 and whose InitChildsOnDemand is always true,
 * whatever DBSettings would otherwise return.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;

namespace HarePoint.DiscussionBoard
{
    public class FlatSettings : DBSettings
    {
        public override int maxDeep
        {
            get
            {
                return 10000;
            }
        }

        public override bool InitChildsOnDemand
        {
            get
            {
                return true;
            }
        }
    }
}
