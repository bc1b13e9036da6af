using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Xml;
using System.Data;

namespace HarePoint.UserCatalog
{
    class UserCatalogXmlStructs
    {
        private String xmldata = "";
        private XDocument document = new XDocument();

        //Constructors
        public UserCatalogXmlStructs(String XmlData)
        {
            xmldata = XmlData;
            if (String.IsNullOrEmpty(xmldata))
            {
                CreateXmlFoundation();

            }
            else
            {
                document = XDocument.Parse(XmlData);
            }
        }
        
        /// <summary>
        /// Constructor for empty xmldocument
        /// </summary>
        public UserCatalogXmlStructs()
        {
            CreateXmlFoundation();

        }

        /// <summary>
        /// Creates xml document basic structure
        /// </summary>
        private void CreateXmlFoundation()
        {
            document.Declaration = new XDeclaration("1.0", "UTF-8", String.Empty);
            document.Add(new XElement("Groups"));
        }

        /// <summary>
        /// This method adds new group into document
        /// </summary>
        /// <param name="DispalyName">Display name for adding group</param>
        /// <param name="ID">ID of adding group</param>
        /// <param name="ParentID">Parent id of adding group</param>
        public void AddGroup(string DispalyName, string ID, string ParentID)
        {
            AddGroupInternal(DispalyName, ID, ParentID);
        }
        /// <summary>
        /// Adds new group in xmldocument
        /// </summary>
        /// <param name="DispalyName">Name of new group</param>
        /// <param name="ID">Adding group ID</param>
        /// <param name="ParentID">Adding group parent id</param>
        private void AddGroupInternal(string DispalyName, string ID, string ParentID)
        {
            if (String.IsNullOrEmpty(ParentID))
            {
                XElement rootelement = document.Element("Groups");

                CreateGroup(DispalyName, ID, rootelement);
            }
            else
            {
                XElement rootelement = document.Descendants("Group").Where(groupitem => groupitem.Attribute("ID").Value == ParentID).Single();
                CreateGroup(DispalyName, ID, rootelement);
 

            }
        }
        private void CreateGroup(string DispalyName, string ID, XElement rootelement)
        {
            XElement child = new XElement("Group");
            rootelement.Add(child);
            SetAttributes(DispalyName, ID, 0, child);
        }
        /// <summary>
        /// Sets xml attributes of element
        /// </summary>
        /// <param name="DispalyName">Displayname</param>
        /// <param name="ID">ID of group or user</param>
        /// <param name="Deleted">Is deleted flag</param>
        /// <param name="element">XElement for setting attributes</param>
        private static void SetAttributes(string DispalyName, string ID, byte Deleted, XElement element)
        {
            element.Add(
                new XAttribute("ID", ID),
                new XAttribute("Name", DispalyName),
                new XAttribute("Deleted", Deleted.ToString())
                );
        }

        /// <summary>
        /// This method adds new user into document
        /// </summary>
        /// <param name="DispalyName">Display name for adding user</param>
        /// <param name="ID">ID of adding user</param>
        /// <param name="GroupID">Group id of adding user</param>
        /// <param name="SID">User SID</param>
        /// <param name="DN">User distinguished name</param>
        /// <param name="picUrl">User picture url</param>
        public void AddUsers(string DispalyName, string ID, string GroupID, string SID, string DN, string picUrl)
        {
            if (!String.IsNullOrEmpty(GroupID))
            {
                XElement child = CreateBasicUserInternal(DispalyName, ID, GroupID);
                child.SetAttributeValue("SID", SID);

                child.SetAttributeValue("DN", DN.ToLowerInvariant());
                child.SetAttributeValue("ImgSt", picUrl);
            }
            else
            {
                XElement rootelement = document.Element("Groups");
                XElement child = new XElement("User");
                rootelement.Add(child);
                SetAttributes(DispalyName, ID, 0, child);
                child.SetAttributeValue("SID", SID);

                child.SetAttributeValue("DN", DN.ToLowerInvariant());
                child.SetAttributeValue("ImgSt", picUrl);

            }
        }

        /// <summary>
        /// This method adds new user into document if no user with the same SID exists
        /// </summary>
        /// <param name="DispalyName">Display name for adding user</param>
        /// <param name="ID">ID of adding user</param>
        /// <param name="GroupID">Group id of adding user</param>
        /// <param name="SID">User SID</param>
        /// <param name="DN">User distinguished name</param>
        /// <param name="picUrl">User picture url</param>
        public void AddUpdateUsersUniq(string DispalyName, string ID, string GroupID, string SID, string DN, string picUrl)
        {
            if (!String.IsNullOrEmpty(GroupID))
            {

                IEnumerable<XElement> XSids = document.Descendants("User").Where(user => user.Attribute("SID").Value == SID);
                if (XSids.Count() == 0)
                {
                    XElement child = CreateBasicUserInternal(DispalyName, ID, GroupID);
                    child.SetAttributeValue("SID", SID);

                    child.SetAttributeValue("DN", DN);
                    child.SetAttributeValue("ImgSt", picUrl);

                }

            }
            else
            {
                XElement rootelement = document.Element("Groups");

            }
        }

        public void AddUpdateUsersWithouOU(string DispalyName, string ID, string SID, string DN, String PicUrl)
        {
            IEnumerable<XElement> XSids = document.Descendants("User").Where(user => user.Attribute("SID").Value == SID);
            if (XSids.Count() == 0)
            {
                XElement rootelement = document.Element("Groups");
                XElement child = new XElement("User");
                rootelement.Add(child);
                SetAttributes(DispalyName, ID, 0, child);
                child.SetAttributeValue("Name", DispalyName);

                child.SetAttributeValue("SID", SID);

                child.SetAttributeValue("DN", DN.ToLowerInvariant());
                child.SetAttributeValue("Deleted", "0");

                child.SetAttributeValue("ImgSt", PicUrl);
            }

        }
        /// <summary>
        /// Creates xelement for user
        /// </summary>
        /// <param name="DispalyName">user name</param>
        /// <param name="ID">user id</param>
        /// <param name="GroupID">user parent id</param>
        /// <returns></returns>
        private XElement CreateBasicUserInternal(string DispalyName, string ID, string GroupID)
        {
            XElement parent = document.Descendants("Group").Where(groupitem => groupitem.Attribute("ID").Value == GroupID).Single();
            XElement child = new XElement("User");

            parent.Add(child);
            SetAttributes(DispalyName, ID, 0, child);
            return child;
        }
        /// <summary>
        /// Method update delete status of user, if group empty of user or child groups group deletes from xml
        /// </summary>
        /// <param name="SID"></param>
        /// <param name="Deleted"></param>
        public void UpdateUserDeleteStatus(string SID, byte Deleted)
        {

            IEnumerable<XElement> userElement = document.Descendants("User").Where(user => user.Attribute("SID").Value == SID);
            if (userElement.Count() > 0)
            {
                //update Delete status= User
                XElement userRemovethis = userElement.Single();

                userRemovethis.Attribute("Deleted").Value = Deleted.ToString();


                #region cliear xml

                XElement groupParent = userRemovethis.Parent;
                userRemovethis.Remove();
                if (groupParent.Descendants().Count() == 0 && groupParent.Name.ToString() == "Group")
                {
                    while (groupParent.Parent != null && groupParent.Parent.Name.ToString() == "Group" && groupParent.Parent.Elements().Count() == 1)
                    {
                        groupParent = groupParent.Parent;

                    }
                    groupParent.Remove();
                }
                #endregion cliear xml

            }

        }

        #region xml string
        /// <summary>
        /// Returns string value of xmldocument
        /// </summary>
        /// <returns></returns>
        public string GetXmlData()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter tw = new XmlTextWriter(sw);
            document.WriteTo(tw);
            tw.Close();

            return sb.ToString();

        }

        public string GetOnlyGroupXml()
        {
            XDocument groupdoc = XDocument.Parse(GetXmlData());

            XElement[] remove = groupdoc.Descendants("User").Select(user=>user).ToArray(); 
            remove.Remove();

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter tw = new XmlTextWriter(sw);
            groupdoc.WriteTo(tw);

            tw.Close();

            return sb.ToString();

        }
        #endregion xml string
        #region xml statistic
        /// <summary>
        /// Returns amount of XUsers in document
        /// </summary>
        /// <returns></returns>
        public int GetUsersCount()
        {

            IEnumerable<XElement> X = document.Descendants("User")
                                    .Where(user => user.Attribute("Deleted").Value == "0");

            return X.Count();
        }


        public System.Collections.Generic.List<String> GetUsersIDSIDS()
        {

           var s = (from t in document.Descendants("User")
                                    .Where(user => user.Attribute("Deleted").Value == "0") select t.Attribute("SID").Value).ToList().ToList();

           return s;
        }

        /// <summary>
        /// Returns amount of OU's in document
        /// </summary>
        /// <returns></returns>
        public int GetOUCount()
        {
            IEnumerable<XElement> X = document.Descendants("Group")
                                    .Where(groupitem => groupitem.Attribute("Deleted").Value == "0");

            return X.Count();
        }

        /// <summary>
        /// Method return yes if group with passed ID exists
        /// </summary>
        /// <param name="ID">Group id</param>
        /// <returns></returns>
        public bool IsGroupExist(String ID)
        {
            IEnumerable<XElement> X = document.Descendants("Group")
                                    .Where(groupitem => groupitem.Attribute("ID").Value == ID);
            if (X.Count() > 0)
            {
                return true;
            }

            return false;
        }

        #endregion xml statistic

        /// <summary>
        /// Static method of class returns filtered xmldocument by search text 
        /// </summary>
        /// <param name="XmlData"></param>
        /// <param name="SearchText"></param>
        /// <returns></returns>
        public static string SearchSite(string XmlData, string SearchText)
        {

            XDocument doc = XDocument.Parse(XmlData);
            //Select all users are not starts from "searchtext"
            XElement[] X = doc.Descendants("User")
                                .Where(user => (!user.Attribute("Name").Value.StartsWith(SearchText, StringComparison.InvariantCultureIgnoreCase))).ToArray();


            //remove all non-matching users from xml
            X.Remove();

            //check groups, if groups empty - remove them   
            recursyGroupDelete(doc);

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter tw = new XmlTextWriter(sw);
            doc.WriteTo(tw);

            tw.Close();


            return sb.ToString();

        }
        /// <summary>
        /// Static method. It is checks xmlelelement for filteredness and deletes empty elements
        /// </summary>
        /// <param name="doc"></param>
        private static void recursyGroupDelete(XDocument doc)
        {
            if (doc.Element("Groups").Descendants("Group").Count() > 0)
            {
                XElement[] X = doc.Descendants("Group").Where(groupitem => groupitem.HasElements == false).ToArray();


                while (X.Count() > 0)
                {

                    X.Remove();
                    recursyGroupDelete(doc);
                    break;
                }
            }
        }
        /// <summary>
        /// Returns user catalog xml doc in typed datatable
        /// 
        /// </summary>
        /// <returns>Returns usercatalogDS.UsersDataTable</returns>
        public usercatalogDS.UsersDataTable GetDataTableFromXmlDocument()
        {
            usercatalogDS.UsersDataTable uscdataTableUser = new usercatalogDS.UsersDataTable();


            var users = document.Root.Descendants();
            foreach (XElement element in users)
            {
                usercatalogDS.UsersRow newrow = uscdataTableUser.NewUsersRow();
                int id = 0;
                if (Int32.TryParse(element.Attribute("ID").Value, out id))
                {
                    newrow["SPID"] = id;
                }

                newrow["Name"] = element.Attribute("Name").Value;
                newrow["Deleted"] = Convert.ToBoolean(Convert.ToInt32(element.Attribute("Deleted").Value));
                var atrsid = element.Attribute("SID");
                
                if (atrsid != null)
                {
                    newrow["SID"] = atrsid.Value;
                }
                var atrsdn = element.Attribute("DN");

                if (atrsdn != null)
                {
                    newrow["DN"] = atrsdn.Value;
                }
                else
                {
                    newrow["DN"] = element.Attribute("ID").Value;
                }

                if (element.Name == "Group")
                {
                    newrow["Type"] = "Group";
                    newrow["ImgStatusUrl"] = "";
                }
                if (element.Name == "User")
                {
                    newrow["Type"] = "User";
                    newrow["ImgStatusUrl"] = element.Attribute("ImgSt").Value;
                }
                if (element.Parent == null)
                {
                    newrow["ParentID"] = -1;
                }
                else
                {
                    XElement parentelement = element.Parent;
                    if (parentelement.Name != "Groups")
                    {
                        usercatalogDS.UsersRow ids = uscdataTableUser.Where(rows => rows.DN == parentelement.Attribute("ID").Value).SingleOrDefault();
                        newrow["ParentID"] = ids.ID;

                    }
                    else
                    {
                        newrow["ParentID"] = -1;
                    }
                }

                uscdataTableUser.Rows.Add(newrow);
            }

            uscdataTableUser.AcceptChanges();
            return uscdataTableUser;
        }
    }
}
