using System.Web.Script.Serialization;
using Microsoft.SharePoint;

namespace HarePoint.DiscussionBoard
{
    /// <summary>
    /// Writes the script that starts the board's client application (hp_dbmodel.js) in a container.
    /// </summary>
    public static class ScriptGenerator
    {
        /// <summary>
        /// The script that loads hp_dbmodel.js and hands it the container, the view, the entry point (JSON; "{}" when
        /// none is set), the settings (as JSON), the edit mode and whether the list exists.
        /// </summary>
        public static string Generate(string containerClientId, View view, string entryPointJson, DBSettings settings, bool editMode, bool listExists)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            string folderUrl = SPContext.Current.Web.Url + "/" + Globals.WebRelativeProjectFolderUrl;
            return string.Format(
                @"<script type=""text/javascript"" src=""{0}/hp_dbmodel.js""></script>
<script type=""text/javascript"">
    ExecuteOrDelayUntilScriptLoaded(function () {{
        HarePointDiscussionBoard.start({1}, {2}, {3}, {4}, {5}, {6});
    }}, 'hp_dbmodel.js');
</script>",
                folderUrl,
                json.Serialize(containerClientId),
                json.Serialize(view.ToString()),
                string.IsNullOrEmpty(entryPointJson) ? "{}" : entryPointJson,
                json.Serialize(settings),
                json.Serialize(editMode),
                json.Serialize(listExists));
        }
    }
}
