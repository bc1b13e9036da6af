// Stand-in for SharePoint's user (SPUser). Not the real product.
namespace Microsoft.SharePoint
{
    public class SPUser
    {
        private readonly UserData data;

        internal SPUser(UserData data)
        {
            this.data = data;
        }

        public int ID
        {
            get { return data.Id; }
        }

        public string LoginName
        {
            get { return data.LoginName; }
        }

        public string Name
        {
            get { return data.Name; }
        }

        public string Sid
        {
            get { return data.Sid; }
        }
    }
}
