/*
 * Renders a summary box for one knowledge-base article and handles its print, email and PDF
 * actions. CreateChildControls loads the article item and its statistics row, then builds a
 * bordered table of created and modified dates, author, views, a read-only star rating and three
 * action buttons. Print and email run in the browser through the registered script. Email comes
 * back to the server as a callback on the callback panel, which callbackPanel_Callback parses. PDF
 * is a normal postback handled by buttonPdf_Click. Both server actions hand off to
 * HKBArticleExport and log failures rather than throwing.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxGridView;
using DevExpress.Web.ASPxEditors;
using HarePoint.KnowledgeBase.DevExpressUtils;
using System.Web.UI.HtmlControls;
using HarePoint.KnowledgeBase.Utils;
using DevExpress.Web.ASPxRatingControl;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.WebControls;
using DevExpress.Web.ASPxCallbackPanel;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxPanel;
using DevExpress.XtraReports.UI;
using System.Xml.Xsl;
using System.Xml.XPath;
using DevExpress.XtraPrinting;


namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticleInfoClientControl : ArticleControlBase
    {
        /// <summary>
        /// Client-callback target for the email action; its client instance name must match the
        /// name the registered script calls PerformCallback on.
        /// </summary>
        private ASPxCallbackPanel callbackPanel;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            // A failed lookup is logged and leaves the item null, so it falls into the "Unknown
            // article" branch below instead of breaking the page.
            SPListItem articleItem = null;
            try
            {
                articleItem = ArticlesList.GetItemById(ArticleId);
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to get article item id");
            }
            if(articleItem == null)
            {
                this.Controls.Add(DevExpressControlCreator.CreateLabel("Unknown article"));
                // Returning here skips building the table, the buttons and the script
                // registration.
                return;
            }

            double averageRating;
            int ratingCount;
            int viewCount;
            // Fills all three values from the statistics list; each stays 0 when no statistics row
            // exists.
            GetStats(out viewCount, out averageRating, out ratingCount);            

            // Each entry matches how many cells a row uses: two cells for the five label/value
            // rows and three for the button row.
            HtmlTable table = WebControlUtils.CreateTable(new int[] { 2, 2, 2, 2, 2, 3 });


            WebControlUtils.GetTableCell(table, 0, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrArticleCreated")));
            WebControlUtils.GetTableCell(table, 0, 1).Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            WebControlUtils.GetTableCell(table, 0, 1).Controls.Add(DevExpressControlCreator.CreateLabel(articleItem["Created"].ToString()));
            
            WebControlUtils.GetTableCell(table, 1, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrArticleModified")));
            WebControlUtils.GetTableCell(table, 1, 1).Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            WebControlUtils.GetTableCell(table, 1, 1).Controls.Add(DevExpressControlCreator.CreateLabel(articleItem["Modified"].ToString()));

            WebControlUtils.GetTableCell(table, 2, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrArticleAuthor")));
            string authorString = articleItem["Author"].ToString();
            // SPFieldUserValue parses the stored user lookup string of the Author field so that
            // LookupValue gives the display name.
            SPFieldUserValue authorUser = new SPFieldUserValue(SPContext.Current.Web, authorString);
            WebControlUtils.GetTableCell(table, 2, 1).Controls.Add(DevExpressControlCreator.CreateLabel(authorUser.LookupValue));

            WebControlUtils.GetTableCell(table, 3, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrArticleViews")));
            WebControlUtils.GetTableCell(table, 3, 1).Controls.Add(DevExpressControlCreator.CreateLabel(viewCount.ToString()));

            WebControlUtils.GetTableCell(table, 4, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrArticleRating")));      
            ASPxRatingControl rating = new ASPxRatingControl();
            rating.ID = rating.ClientInstanceName = "ratingInfo";
            rating.ItemCount = 5;
            // Fractional averages show as partly filled stars; for example 3.5 fills three and a
            // half of the five items.
            rating.Value = (decimal)averageRating;
            rating.ReadOnly = true;
            // F2 formats the average to two decimals, so 3.5 appears in the tooltip as ": 3.50".
            rating.ToolTip = ResourceUtils.GetLocalizedString("StrArticleAverageRating") + String.Format(": {0:F2}", averageRating);
            WebControlUtils.GetTableCell(table, 4, 1).Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            WebControlUtils.GetTableCell(table, 4, 1).Controls.Add(rating);
            WebControlUtils.GetTableCell(table, 4, 1).Controls.Add(DevExpressControlCreator.CreateLabel(String.Format(" ({0} votes)", ratingCount)));

            
            //print button
            var printButton = DevExpressControlCreator.CreateButton("buttonPrint", ResourceUtils.GetLocalizedString("StrArticlePrint"), ResourceUtils.GetLocalizedString("StrArticlePrintDesc"));
            // With AutoPostBack off the click never reaches the server; it only runs
            // HkbPrintArticle from the script registered below.
            printButton.AutoPostBack = false;
            printButton.ClientSideEvents.Click = "function(s, e) { HkbPrintArticle(s, e) }";
            WebControlUtils.GetTableCell(table, 5, 0).Controls.Add(printButton);
            WebControlUtils.GetTableCell(table, 5, 0).Align = "center";
            
            //send by email button  
            var emailButton = DevExpressControlCreator.CreateButton("buttonEmail", ResourceUtils.GetLocalizedString("StrArticleEmail"), ResourceUtils.GetLocalizedString("StrArticleEmailDesc"));
            emailButton.AutoPostBack = false;
            // Also client-only: HkbSendArticleByEmail prompts for the address and then triggers a
            // callback rather than a postback.
            emailButton.ClientSideEvents.Click = "function(s, e) { HkbSendArticleByEmail(s, e) }";
            WebControlUtils.GetTableCell(table, 5, 1).Controls.Add(emailButton);
            WebControlUtils.GetTableCell(table, 5, 1).Align = "center";

            //save to pdf
            var pdfButton = DevExpressControlCreator.CreateButton("buttonPdf", ResourceUtils.GetLocalizedString("StrArticlePdf"), ResourceUtils.GetLocalizedString("StrArticlePdfDesc"));
            // Unlike the other two buttons, this one posts back so buttonPdf_Click runs on the
            // server. The handler is attached while child controls are built, so it exists when
            // postback events are raised.
            pdfButton.AutoPostBack = true;
            pdfButton.Click += new EventHandler(buttonPdf_Click);
            WebControlUtils.GetTableCell(table, 5, 2).Controls.Add(pdfButton);
            WebControlUtils.GetTableCell(table, 5, 2).Align = "center";

            //set border and shading
            table.CellSpacing = 2;
            ASPxPanel panel = new ASPxPanel();            
            panel.Style.Add(HtmlTextWriterStyle.Padding, "8px");            
            panel.Border.BorderWidth = 1;
            panel.Controls.Add(table);           
            
            //create callback panel to update buttons after actions
            callbackPanel = new ASPxCallbackPanel();
            callbackPanel.ClientInstanceName = "callbackPanelArticleInfo";
            callbackPanel.ID = "callbackPanelArticleInfo";
            callbackPanel.Controls.Add(panel);
            // The server side of HkbArticleInfoDoCallback; the string passed to PerformCallback
            // arrives as e.Parameter.
            callbackPanel.Callback += new DevExpress.Web.ASPxClasses.CallbackEventHandlerBase(callbackPanel_Callback);
            callbackPanel.LoadingPanelText = "Working...";

            //include callback panel to a div and set a style
            var divPanel = new HtmlGenericControl("div");
            divPanel.Style.Add(HtmlTextWriterStyle.Padding, "8px");
            divPanel.Controls.Add(panel);
            divPanel.Controls.Add(callbackPanel);

            this.Controls.Add(divPanel);

            // Defines hkbSiteUrl and hkbRecipient as page globals; hkbRecipient is the current
            // user's address and picks which prompt text HkbSendArticleByEmail shows.
            string globalScriptString = @"
 <script type=""text/javascript"">
    // <![CDATA[
    // Global variables with HKB Article Edit control Ids
    var hkbSiteUrl = '" + KbWeb.Url.ToString() + @"'; 
    var hkbRecipient = '" + HKBArticleExport.GetEmailFromCurrentSpUser(KbWeb) + @"'; 
    // ]]> 
    </script>

";

            // Client helpers: a getElementsByClassName fallback that scans every element for
            // whole-word class matches, the handlers for the print and email buttons, and a print
            // routine. The print routine joins the innerHTML of elements with class ml-print-tag,
            // prints it in a new window and checks every two seconds until that window's document
            // is complete before closing it.
            string scriptString = @"
 <script type=""text/javascript"">
    // <![CDATA[
        // Emulate getElementsByClassName if need (for e.g. in IE)
        if(document.getElementsByClassName) 
        {
	        getElementsByClass = function(classList, node) 
	        {   
		        return (node || document).getElementsByClassName(classList)
	        }
        } 
        else 
        {
	        getElementsByClass = function(classList, node) 
	        {           
		        var node = node || document,
		        list = node.getElementsByTagName('*'),
		        length = list.length, 
		        classArray = classList.split(/\s+/),
		        classes = classArray.length,
		        result = [], i,j

		        for(i = 0; i < length; i++) 
		        {
			        for(j = 0; j < classes; j++)  
			        {
				        if(list[i].className.search('\\b' + classArray[j] + '\\b') != -1) 
				        {
					        result.push(list[i])
					        break
				        }
			        }
		        }

                return result
            }
        }

        function HkbPrintArticle(s, e) 
        {
            HkbPrintContent('ml-print-tag');            
        }
        
        function HkbSendArticleByEmail(s, e) 
        {
            if (hkbRecipient.length == 0)
            {
                var recipients = prompt(""Please enter recipient address"", hkbRecipient);
                HkbArticleInfoDoCallback(""sendArticleEmail:"" + recipients);
            }
            else
            {
                var recipients = prompt(""Please confirm recipient address"", hkbRecipient);
                HkbArticleInfoDoCallback(""sendArticleEmail:"" + recipients);
            }
        }            

        function HkbArticleInfoDoCallback(operation) 
        {
            callbackPanelArticleInfo.PerformCallback(operation);
        }    

        function HkbPrintContent(className) 
        {
            var matchedElements = getElementsByClass(className, null);
            var str = '';

            for (var i = 0; i < matchedElements.length; i++) 
            {
                var str = str + matchedElements[i].innerHTML;
            }

            var newwin = window.open('', 'printwin', 'left=30,top=30,width=800,height=600');

            newwin.document.write('<HTML>\n<HEAD>\n');
            newwin.document.write('<script>\n');
            newwin.document.write('function chkstate(){\n');
            newwin.document.write('if(document.readyState==""complete""){\n');
            newwin.document.write('window.close()\n');
            newwin.document.write('}\n');
            newwin.document.write('else{\n');
            newwin.document.write('setTimeout(""chkstate()"",2000)\n');
            newwin.document.write('}\n');
            newwin.document.write('}\n');
            newwin.document.write('function print_win(){\n');
            newwin.document.write('window.print();\n');
            newwin.document.write('chkstate();\n');
            newwin.document.write('}\n');
            newwin.document.write('<\/script>\n');
            newwin.document.write('</HEAD>\n');
            newwin.document.write('<BODY onload=""print_win()"">\n');
            newwin.document.write(str);
            newwin.document.write('</BODY>\n');
            newwin.document.write('</HTML>\n');
            newwin.document.close();
        }            

    // ]]> 
    </script>
";
            // Each block is registered under its own key for this control type, so the page emits
            // it only once even if registration runs again.
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), @"hkbArticleInfoGlobalScript", globalScriptString);
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), @"hkbArticleInfoScript", scriptString);            
        }

        

        /// <summary>
        /// Handles callbacks from callbackPanelArticleInfo. Only the "sendArticleEmail:" operation
        /// is acted on; an empty parameter or any other prefix does nothing.
        /// </summary>
        private void callbackPanel_Callback(object sender, CallbackEventArgsBase e)
        {
            if (string.IsNullOrEmpty(e.Parameter))
            {
                return;
            }

            string[] splittedParameters = e.Parameter.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                         
            if (e.Parameter.StartsWith(@"sendArticleEmail:"))
            {
                string recipients = string.Empty;
                // A bare "sendArticleEmail:" leaves a single segment because empty entries are
                // dropped, so recipients stays empty.
                if (splittedParameters.Length > 1)
                {
                    recipients = splittedParameters[1];
                }

                SendByEmail(recipients);                
            }
        }

        private void buttonPdf_Click(object sender, EventArgs e)
        {                                    
            SaveToPdf();
        }

        

        /// <summary>
        /// Reads the statistics row for the current article from the HKBStatistics list, matching
        /// on the ArticleId lookup's id rather than its display text. Only the first matching row
        /// is used. All outputs default to 0.
        /// </summary>
        private void GetStats(out int viewCount, out double averageRating, out int ratingCount)
        {
            averageRating = 0;
            ratingCount = 0;
            viewCount = 0;
            SPWeb kbWeb = this.KbWeb;
            SPList statsList = kbWeb.TryGetList("Lists/HKBStatistics");
            SPQuery query = new SPQuery();

            // LookupId='TRUE' makes the Eq compare the lookup's numeric item id against ArticleId.
            string queryString = String.Format(@"<Where><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Lookup'>{1}</Value></Eq></Where>", "ArticleId", this.ArticleId);
            query.Query = queryString;

            SPListItemCollection queryResult = statsList.GetItems(query);   
            SPListItem item;


            if ((queryResult.Count != 0))
            {
                item = queryResult[0];
                viewCount = GetIntValue(item, "ViewCount");
                int tr = GetIntValue(item, "TotalRating");
                ratingCount = GetIntValue(item, "NumberOfRating");

                // The guard avoids dividing by zero. For example, TotalRating 14 and
                // NumberOfRating 4 give 14 / 4 = 3.5, while no votes keep the average at 0.
                if (ratingCount != 0)
                {
                    averageRating = (double)tr / (double)ratingCount;
                }
            }            
        }

        /// <summary>
        /// Number fields arrive boxed as double, so the value is unboxed to double and truncated to
        /// int; 7.0 becomes 7. A null value yields 0, and a value boxed as any other type throws
        /// InvalidCastException.
        /// </summary>
        private int GetIntValue(SPListItem listItem, string field)
        {
            object value = listItem[field];
            if (value == null)
            {
                return 0;
            }
            return (int)((double)value);
        }

        /// <summary>
        /// Runs on the PDF postback; any export exception is logged and swallowed, so the page
        /// still renders.
        /// </summary>
        private void SaveToPdf()
        {                        
            try
            {                
                HKBArticleExport articleExport = new HKBArticleExport(LocalConfig, this.KbWeb, ArticleId);
                articleExport.SaveArticleAsPdf();               
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to save article as pdf");
            }                                                  
        }

        /// <summary>
        /// The recipients string is passed through exactly as the callback parsed it, including
        /// empty. Export failures are logged and not rethrown into the callback.
        /// </summary>
        private void SendByEmail(string recipients)
        {
            try
            {
                HKBArticleExport articleExport = new HKBArticleExport(LocalConfig, this.KbWeb, ArticleId);
                articleExport.SendArticleByEmail(recipients);
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to send article by email");
            }          
        }                
    }
}
