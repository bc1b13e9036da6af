using System.Collections.ObjectModel;
using Microsoft.SharePoint.Administration;
namespace HarePoint.WorkflowMonitor.Deployment.WebConfigModifications
{
	/// <summary>
	/// The handler registration of DevExpress's HTTP module (its resources at DX.ashx), beside MLDevExHttpModule.
	/// </summary>
	internal static class MLDevExHttpHandler
	{
		private const string modificationName = "HarePointWorkflowMonitorASPxHttpHandlerModule";
		private const string modificationPath = "configuration/system.webServer/handlers";
		private const string modificationOwner = "HarePointWorkflowMonitor";

		public static void Deploy(Collection<SPWebConfigModification> webConfigModifications)
		{
			SPWebConfigModification modification = CreateModification();
			while (webConfigModifications.Remove(modification)) ;
			if (webConfigModifications.IndexOf(modification) < 0)
				webConfigModifications.Add(modification);
		}

		public static void Retract(Collection<SPWebConfigModification> webConfigModifications)
		{
			try
			{
				SPWebConfigModification modification = CreateModification();
				while (webConfigModifications.Remove(modification)) ;
			}
			catch { }
		}

		private static SPWebConfigModification CreateModification()
		{
			string moduleType = "DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=c034aa0158197165";
			SPWebConfigModification modification = new SPWebConfigModification();
			{
				modification.Name = string.Format("add[@name=\"{0}\"][@type=\"{1}\"]", modificationName, moduleType);
				modification.Owner = modificationOwner;
				modification.Path = modificationPath;
				modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
				modification.Value = string.Format("<add name=\"{0}\" type=\"{1}\" verb=\"GET\" path=\"DX.ashx\" />", modificationName, moduleType);
			}
			return modification;
		}
	}
}
