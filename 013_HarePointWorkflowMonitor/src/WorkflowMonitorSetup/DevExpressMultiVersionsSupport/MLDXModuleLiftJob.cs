/*
 * A timer job that reorders module registrations in the web.config files of every web application
 * under its parent web service. For each IIS settings entry of an application whose path holds a
 * web.config, it loads the XML and finds the modules element under configuration/system.webServer.
 * It then moves the add element named HarePointDevexpressFixModule in front of the first add
 * element. A failure in one web application is traced, and the loop goes on with the next one.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Xml;
using System.IO;

namespace HarePoint.DevExpressSupport
{
	[SharePointPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, ObjectModel = true)]
	[SharePointPermission(System.Security.Permissions.SecurityAction.LinkDemand, ObjectModel = true)]
	[Guid("5F6AF7BE-5680-4337-BBD0-44676B7963CC")]
	public class MLDXModuleLiftJob : SPJobDefinition
	{
		public static string jobName = "HarePointDevExpressFixJob";
		private const string modificationName = "HarePointDevexpressFixModule";

		/// <summary>
		/// Parameterless constructor that SharePoint needs to rebuild the persisted job definition.
		/// </summary>
		public MLDXModuleLiftJob()
		{
		}

		/// <summary>
		/// Registered under jobName on the given service with a job-level lock, so only one server
		/// runs an execution.
		/// </summary>
		public MLDXModuleLiftJob(SPService service)
			: base(jobName, service, null, SPJobLockType.Job)
		{
		}

		public override void Execute(System.Guid targetInstanceId)
		{
			base.Execute(targetInstanceId);
			try
			{
				// If the parent is not an SPWebService, this is null; the loop then throws, and
				// the outer catch traces it.
				SPWebService webService = Parent as SPWebService;
				foreach (SPWebApplication app in webService.WebApplications)
				{
					try
					{
						foreach (var iis in app.IisSettings.Values)
						{
							string config = Path.Combine(iis.Path.ToString(), "web.config");
							if (File.Exists(config))
								ModifyWebConfig(config);
						}
					}
					catch (Exception innerException)
					{
						SPDiagnosticsService.Local.WriteTrace(
									   0x72763030,
									   new SPDiagnosticsCategory("HarePoint", TraceSeverity.High, EventSeverity.Error),
									   TraceSeverity.High,
									   innerException.Message,
									   null);
					}
				}
			}
			catch (Exception exception)
			{
				SPDiagnosticsService.Local.WriteTrace(
							   0x72763030,
							   new SPDiagnosticsCategory("HarePoint", TraceSeverity.High, EventSeverity.Error),
							   TraceSeverity.High,
							   exception.Message,
							   null);
			}
		}

		/// <summary>
		/// Tweaks web.config to move our MLDXModule before the first module in the list
		/// </summary>
		/// <param name="path"></param>
		private static void ModifyWebConfig(string path)
		{
			XmlDocument document = new XmlDocument();
			document.Load(path);
			string[] addresses = new string[] { "configuration", "system.webServer", "modules" };
			XmlNode currentNode = document;
			foreach (string address in addresses)
			{
				// If any level is missing, the method returns before Save and leaves the file
				// untouched.
				XmlNode childNode = currentNode.SelectSingleNode(address);
				if (childNode == null)
					return;
				currentNode = childNode;
			}
			XmlNode firstMLDXModuleNode = null;
			XmlNode DXModuleNodeAfterFirstMLDXModuleNode = null;
			if (currentNode.HasChildNodes)
			{
				for (int i = 0; i < currentNode.ChildNodes.Count; i++)
				{
					XmlNode node = currentNode.ChildNodes[i];
					if (node.Name.Equals("add", StringComparison.InvariantCultureIgnoreCase))
					{
						// The first add element of any name becomes the anchor. A later matching
						// add is remembered, and the last one wins if several match. Example: with
						// add A, add B and add HarePointDevexpressFixModule, A is the anchor and
						// the third node moves before A. If the fix node is already first, it is
						// the anchor and nothing moves.
						if (firstMLDXModuleNode == null)
							firstMLDXModuleNode = node;
						else if (node.Attributes["name"] != null
							&& node.Attributes["name"].Value.Equals(modificationName, StringComparison.InvariantCultureIgnoreCase))
						{
							DXModuleNodeAfterFirstMLDXModuleNode = node;
						}
					}
				}
				if (firstMLDXModuleNode != null && DXModuleNodeAfterFirstMLDXModuleNode != null)
				{
					currentNode.RemoveChild(DXModuleNodeAfterFirstMLDXModuleNode);
					currentNode.InsertBefore(DXModuleNodeAfterFirstMLDXModuleNode, firstMLDXModuleNode);
				}
			}
			// Reached whenever the modules element exists, so the file is rewritten even when
			// nothing moved.
			document.Save(path);
		}
	}
}
