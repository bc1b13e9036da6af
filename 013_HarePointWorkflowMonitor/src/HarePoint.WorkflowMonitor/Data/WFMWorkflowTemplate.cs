/*
 * Describes one workflow template, built either from a workflow configuration XML file stored in
 * SharePoint or from a feature element definition. Each constructor reads the template's ID first
 * and fills the remaining properties only when that ID equals the requested one or no ID was
 * requested, so objects that do not match carry just ID, ListWFName and FileConfigID. The stored
 * site, web and list IDs, together with TemplateType, later drive GetSPWorkflowTemplate and
 * FileConfig, which reopen SharePoint objects to find the live template or its file. Equality and
 * hashing use only ID.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.WorkflowMonitor
{
    public class WFMWorkflowTemplate : IEquatable<WFMWorkflowTemplate>
    {
        /// <summary>
        /// Preview flag read from the XML; ActivityDetails falls back to it when no live template
        /// can be found.
        /// </summary>
        private bool activityDetails = false;
        /// <summary>
        /// Cache for GetSPWorkflowTemplate; it stays null until a lookup succeeds.
        /// </summary>
        private SPWorkflowTemplate template = null;

        #region Конструкторы
        public WFMWorkflowTemplate(SPFile file) : this(file, false)
        {
        }

        /// <summary>
        /// Parses the file's bytes as UTF-8 XML. The Template element's BaseID attribute becomes ID
        /// and must be a GUID, or the constructor throws. With isId set to Guid.Empty every file is
        /// fully loaded; otherwise only a file whose BaseID equals isId is fully loaded.
        /// </summary>
        public WFMWorkflowTemplate(SPFile file, bool globally, Guid isId) 
        {
            TextReader tr = new StringReader(Encoding.UTF8.GetString(file.OpenBinary()));
            XDocument xDocument = XDocument.Load(tr); 
            this.ID = new Guid(((xDocument.Root.Element("Template")).Attribute("BaseID")).Value);
            this.ListWFName = file.DocumentLibrary.Title;
            this.FileConfigID = file.UniqueId;

            if ((this.ID == isId) || (isId == Guid.Empty))
            {
                // The first site of the Central Administration web application supplies the root
                // web language used to localize Name and Description.
                using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
                {
                    PropertyCollectionConst propConst = new PropertyCollectionConst().GetSaveProperty();
                    SPTimeZone SPTimeZone = propConst.TimeZone;  
                    // Name falls back to the name of the folder holding the file when the Template
                    // element has no Name attribute.
                    this.Name = (xDocument.Root.Element("Template")).Attribute("Name") != null ? (xDocument.Root.Element("Template")).Attribute("Name").Value : file.ParentFolder.Name;
                    this.Name = WebHelper.GetStringText(this.Name, site.RootWeb.Language);
                    this.Description = (xDocument.Root.Element("Template")).Attribute("Description") != null ? (xDocument.Root.Element("Template")).Attribute("Description").Value : string.Empty;
                    this.Description = WebHelper.GetStringText(this.Description, site.RootWeb.Language);
                    // A missing ShowPreview attribute means false, while a present one that is not
                    // a boolean literal makes Boolean.Parse throw.
                    this.activityDetails = (xDocument.Root.Element("Template")).Attribute("ShowPreview") != null && Boolean.Parse((xDocument.Root.Element("Template")).Attribute("ShowPreview").Value);
                    if (globally)
                    {
                        this.WebId = Guid.Empty;
                        this.ListId = Guid.Empty;
                        this.TemplateType = WFMWorkflowTemplateType.GloballyReusable;
                        this.IsPublish = true;
                    }
                    else
                    {
                        this.WebId = file.Web.ID;
                        this.WebName = file.Web.Title;
                        // Templates whose Visibility is absent or lacks "Public" are treated as
                        // bound to one list or web: a ListID on the Association element makes them
                        // List templates, and otherwise they are Site templates. "DraftPublic"
                        // contains "Public" and therefore goes to the reusable branch.
                        if (((xDocument.Root.Element("Template")).Attribute("Visibility")) == null || ((xDocument.Root.Element("Template")).Attribute("Visibility").Value.Contains("Public") == false))
                        {
                            if (((xDocument.Root.Element("Association")).Attribute("ListID")) != null)
                            {
                                this.ListId = new Guid(((xDocument.Root.Element("Association")).Attribute("ListID")).Value);
                                try
                                {
                                    this.ListName = file.Web.Lists[this.ListId].Title;
                                }
                                catch
                                {
                                    // The list title falls back to "Unknown" when the ListID no
                                    // longer resolves in the file's web. GetSPWorkflowTemplate
                                    // looks lists up by this title, so such a template will not be
                                    // found there.
                                    this.ListName = "Unknown";
                                }
                                this.TemplateType = WFMWorkflowTemplateType.List;
                            }
                            else
                            {
                                this.ListId = Guid.Empty;
                                this.TemplateType = WFMWorkflowTemplateType.Site;
                            }
                            // For list and site templates, the presence of a TaskListID attribute
                            // is what marks the template as published.
                            if ((xDocument.Root.Element("Association")).Attribute("TaskListID") != null)
                            {
                                this.IsPublish = true;
                            }
                            else
                            {
                                this.IsPublish = false;
                            }
                        }
                        else
                        {
                            this.ListId = Guid.Empty;
                            this.TemplateType = WFMWorkflowTemplateType.Reusable;
                            // Reusable templates count as published unless Visibility is exactly
                            // "DraftPublic"; for example, "Public" gives true.
                            this.IsPublish = ((xDocument.Root.Element("Template")).Attribute("Visibility").Value == "DraftPublic") ? false : true;
                        }
                    }

                    this.SiteCollId = file.Web.Site.ID;
                    // The scheme prefix is stripped, so SiteCollName holds only the host and path
                    // of the site collection URL.
                    this.SiteCollName = file.Web.Site.Url.Replace("http://", string.Empty).Replace("https://", string.Empty);
                    this.WebAppId = file.Web.Site.WebApplication.Id;
                    this.WebAppName = file.Web.Site.WebApplication.DisplayName;
                    this.UserCreated = file.Author.Name;
                    this.UserModified = file.ModifiedBy.Name;
                    this.TimeCreated = SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(file.TimeCreated, DateTimeKind.Utc));
                    this.TimeModified = SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(file.TimeLastModified, DateTimeKind.Utc));
                }
            }
        }

        public WFMWorkflowTemplate(SPFile file, bool globally) : this(file, globally, Guid.Empty)
        {
        }

        /// <summary>
        /// Builds a template from a feature element, whose root Id attribute becomes ID, and
        /// applies the same isId filter as the file constructor. ListWFName is the fixed text
        /// "Features" and FileConfigID is left as Guid.Empty.
        /// </summary>
        public WFMWorkflowTemplate(SPElementDefinition element, SPFeature feature, Guid isId)
        {
            TextReader tr = new StringReader(element.XmlDefinition.OuterXml);
            XDocument xDocument = XDocument.Load(tr);
            this.ID = new Guid(xDocument.Root.Attribute("Id").Value);
            this.ListWFName = "Features";

            if ((this.ID == isId) || isId == Guid.Empty)
            {
                using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
                {
                    PropertyCollectionConst propConst = new PropertyCollectionConst().GetSaveProperty();
                    SPTimeZone SPTimeZone = propConst.TimeZone;               

                    this.Name = (xDocument.Root.Attribute("Name")) != null ? xDocument.Root.Attribute("Name").Value : element.FeatureDefinition.DisplayName;
                    this.Name = WebHelper.GetStringText(this.Name, site.RootWeb.Language);
                    this.Description = (xDocument.Root.Attribute("Description")) != null ? xDocument.Root.Attribute("Description").Value : string.Empty;
                    this.Description = WebHelper.GetStringText(this.Description, site.RootWeb.Language);
                    this.IsPublish = true;
                    this.TemplateType = WFMWorkflowTemplateType.Feature;
                    this.ListId = Guid.Empty;
                    this.WebId = Guid.Empty;
                    // The feature's parent is taken as a site collection, or else as a web whose
                    // site is used; a parent of any other kind makes the cast throw.
                    SPSite feSite = feature.Parent as SPSite ?? ((SPWeb)feature.Parent).Site;
                    {
                        this.SiteCollId = feSite.ID;
                        this.SiteCollName = feSite.Url.Replace("http://", string.Empty).Replace("https://", string.Empty);
                        this.WebAppId = feSite.WebApplication.Id;
                        this.WebAppName = feSite.WebApplication.DisplayName;                                              
                    }
                    // UserCreated and UserModified are both read from the same LastUpdateInfo User
                    // value of the feature definition, so they are always equal. TimeCreated comes
                    // from its Time value, and TimeModified comes from the feature's activation
                    // time.
                    this.UserCreated = WebHelper.GetPrivateFieldValue<string>(WebHelper.GetPrivatePropertyValue<object>(feature.Definition, "LastUpdateInfo"), "User");
                    this.TimeCreated = SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(WebHelper.GetPrivateFieldValue<DateTime>(WebHelper.GetPrivatePropertyValue<object>(feature.Definition, "LastUpdateInfo"), "Time"), DateTimeKind.Utc));
                    this.UserModified = WebHelper.GetPrivateFieldValue<string>(WebHelper.GetPrivatePropertyValue<object>(feature.Definition, "LastUpdateInfo"), "User");
                    this.TimeModified = SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(WebHelper.GetPrivatePropertyValue<DateTime>(feature, "TimeActivated"), DateTimeKind.Utc));
                }
            }
        }

        public WFMWorkflowTemplate(SPElementDefinition element, SPFeature feature) :this(element, feature, Guid.Empty)
        {
        }
        #endregion 
        #region  Свойства

        public Guid ID
        {
            get;
            private set;
        }

        public String Name
        {
            get;
            private set;
        }

        public Guid WebAppId
        {
            get;
            private set;
        }

        public Guid SiteCollId
        {
            get;
            private set;
        }

        public Guid WebId
        {
            get;
            private set;
        }

        public Guid ListId
        {
            get;
            private set;
        }

        public String WebAppName
        {
            get;
            private set;
        }

        public String SiteCollName
        {
            get;
            private set;
        }

        public String WebName
        {
            get;
            private set;
        }

        public String ListName
        {
            get;
            private set;
        }

        public String UserCreated
        {
            get;
            private set;
        }

        public String UserModified
        {
            get;
            private set;
        }

        public DateTime TimeCreated
        {
            get;
            private set;
        }

        public DateTime TimeModified
        {
            get;
            private set;
        }

        public String Description
        {
            get;
            private set;
        }

        public Boolean IsPublish
        {
            get;
            private set;
        }

        /// <summary>
        /// Uses the ShowPreview property of the live template when GetSPWorkflowTemplate finds one,
        /// and returns false if that property is missing or cannot be parsed as a boolean.
        /// Otherwise it returns the value read in the constructor.
        /// </summary>
        public Boolean ActivityDetails
        {
            get 
            {
                if (this.GetSPWorkflowTemplate() != null)
                {
                    bool activityDetails;
                    if ((this.GetSPWorkflowTemplate()["ShowPreview"]) != null && Boolean.TryParse(this.GetSPWorkflowTemplate()["ShowPreview"].ToString(), out activityDetails))
                    {
                        return activityDetails;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return this.activityDetails;
                }
            }
        }

        /// <summary>
        /// Neither this nor RunningInstances is set by the constructors; both stay 0 until code in
        /// the same assembly assigns them.
        /// </summary>
        public Int32 AssociationCount
        {
            get;
            internal set;
        }

        public Int32 RunningInstances
        {
            get;
            internal set;
        }

        public WFMWorkflowTemplateType TemplateType
        {
            get;
            private set;
        }

        public String ListWFName //название списка workflow tasks где лежит шаблоны
        {
            get;
            private set;
        }

        public Guid FileConfigID //идентификатор файла конфигурации
        {
            get;
            private set;
        }
        #endregion
        #region Методы

        /// <summary>
        /// Reopens the configuration file by FileConfigID: in the template's web when WebId is set,
        /// and otherwise in the root web, which is the case for globally reusable and feature
        /// templates.
        /// </summary>
        public SPFile FileConfig
        {
            get
            {
               SPSite site = new SPSite(this.SiteCollId);
                {
                    if (this.WebId != Guid.Empty)
                    {
                        SPWeb web = site.AllWebs[this.WebId];
                        {
                            return web.GetFile(this.FileConfigID);
                        }
                    }
                    else
                    {
                        return site.RootWeb.GetFile(this.FileConfigID);
                    }

                } 
            }
            
        }

        /// <summary>
        /// Resolves the live SPWorkflowTemplate once and caches it. Reusable templates are looked
        /// up by base ID in their web, globally reusable and feature templates in the root web, and
        /// site and list templates through the association that has this base ID. A null result is
        /// not cached, so a template that cannot be found is searched for again on every call,
        /// reopening the site each time.
        /// </summary>
        public SPWorkflowTemplate GetSPWorkflowTemplate()
        {
            if (this.template == null)
            {
                switch (this.TemplateType)
                {
                    case WFMWorkflowTemplateType.Reusable:
                        using (SPSite site = new SPSite(this.SiteCollId))
                        using (SPWeb web = site.AllWebs[this.WebId])
                        {
                            this.template = web.WorkflowTemplates.GetTemplateByBaseID(this.ID);
                        }
                        break;
                    case WFMWorkflowTemplateType.GloballyReusable:
                    case WFMWorkflowTemplateType.Feature:
                        using (SPSite site = new SPSite(this.SiteCollId))
                        {
                            this.template = site.RootWeb.WorkflowTemplates.GetTemplateByBaseID(this.ID);
                        }
                        break;
                    case WFMWorkflowTemplateType.Site:
                        using (SPSite site = new SPSite(this.SiteCollId))
                        using (SPWeb web = site.AllWebs[this.WebId])
                        {
                            SPWorkflowAssociation wa = web.WorkflowAssociations.GetAssociationByBaseID(this.ID);
                            if (wa != null)
                            {
                                this.template = wa.BaseTemplate;
                            }
                        }
                        break;
                    case WFMWorkflowTemplateType.List:
                        using (SPSite site = new SPSite(this.SiteCollId))
                        using (SPWeb web = site.AllWebs[this.WebId])
                        {
                            // The list is found by its title, not by ListId, so a renamed list or
                            // the "Unknown" fallback yields no template.
                            SPList list = web.Lists.TryGetList(this.ListName);
                            if (list != null)
                            {
                                SPWorkflowAssociation wa = list.WorkflowAssociations.GetAssociationByBaseID(this.ID);
                                if (wa != null)
                                {
                                    this.template = wa.BaseTemplate;
                                }
                            }
                        }
                        break;
                }
            }
            return this.template;
        }
        #region IEquatable<WFMWorkflowTemplate> Members

        /// <summary>
        /// Two templates are equal when they have the same ID, whatever their other properties.
        /// GetHashCode below uses the same ID, so hashing agrees with this.
        /// </summary>
        public bool Equals(WFMWorkflowTemplate other)
        {
            if (Object.ReferenceEquals(other, null))
            {
                return false;
            }

            if (Object.ReferenceEquals(this, other))
            {
                return true;
            }
            
            if (this.ID == other.ID)
            {
                return true;
            }
            return false;
        }
        #endregion
        /// <summary>
        /// Returns the hash of the given template's ID rather than this one's; a null argument
        /// throws NullReferenceException.
        /// </summary>
        public int GetHashCode(WFMWorkflowTemplate template)
        {
            return template.ID.GetHashCode();
        }

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        #endregion
    }
}
