using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.XPath;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.SharePoint.Client;
using Resource = HarePoint.WorkflowMigrator.Common.Resource;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.WebPartPages;

namespace HarePoint.WorkflowManagement
{
	/// <summary>
	/// Exception class for <see cref="WorkflowPackage"/> classes.
	/// </summary>
	public class WorkflowPublishException : Exception
	{
		/// <summary>
		/// Standard constructor.
		/// </summary>
		public WorkflowPublishException()
		{
		}

		/// <summary>
		/// Constructor that accepts a custom exception message.
		/// </summary>
		/// <param name="message">The exception message.</param>
		[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification =
			"Copied over from CoreResources"), SuppressMessage("Microsoft.Usage",
			"CA2237:MarkISerializableTypesWithSerializable", Justification =
			"Copied over from CoreResources")]
		public WorkflowPublishException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Constructor that accepts a custom exception message and 
		/// an <see cref="System.Exception"/> that should be used as 
		/// inner exception.
		/// </summary>
		/// <param name="message">The exception message.</param>
		/// <param name="innerException">The inner exception.</param>
		[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification =
			"Copied over from CoreResources"), SuppressMessage("Microsoft.Usage", 
			"CA2237:MarkISerializableTypesWithSerializable", Justification =
			"Copied over from CoreResources")]
		public WorkflowPublishException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Defines the operations a SharePoint workflow package must
	/// support.
	/// </summary>
	public abstract class WorkflowPackage
	{
		/// <summary>
		/// Gets the association columns.
		/// </summary>
		public abstract WorkflowContentTypeField[] AssociationColumns { get; }

		/// <summary>
		/// Gets the content type.
		/// </summary>
		public abstract WorkflowContentType ContentType { get; }

		/// <summary>
		/// Gets the approval content types.
		/// </summary>
		public abstract IEnumerable<WorkflowContentType> ApprovalContentTypes { get; }

		/// <summary>
		/// Gets the detail information for the workflow.
		/// </summary>
		public WorkflowDetails Details { get; protected set; }

		/// <summary>
		/// Gets the XOML Fields.
		/// </summary>
		public abstract XomlFieldDictionary Fields { get; }

		/// <summary>
		/// Gets the Lists.
		/// </summary>
		public abstract Dictionary<Guid, string> Lists { get; }

		/// <summary>
		/// Gets the location URL of the workflow.
		/// </summary>
		public abstract string Source { get; }

		/// <summary>
		/// Gets an implementation specific number of actions counted
		/// across all XOML files in the workflow.
		/// </summary>
		/// <returns>The number of actions.</returns>
		public int GetWorkflowActionsCount()
		{
			int total = 0;
			foreach (WorkflowPackageFile file in GetFiles())
			{
				if (file.FileName.EndsWith(".xoml"))
				{
					using (Stream stream = file.GetReadStream())
					{
						using (StreamReader reader = new StreamReader(stream))
						{
							total += GetXomlWorklfowActionsCount(reader.ReadToEnd());
						}
					}
				}
			}

			return total;
		}

		/// <summary>
		/// Gets all files that are part of the workflow.
		/// </summary>
		/// <returns>Collection of files.</returns>
		public abstract IEnumerable<WorkflowPackageFile> GetFiles();

		#region Private Methods

		/// <summary>
		/// Gets the implementation specific number of workflow actions in a XOML file.
		/// </summary>
		/// <param name="xoml">The XOML to parse.</param>
		private static int GetXomlWorklfowActionsCount(string xoml)
		{
			var collection = new WorkflowActionCollection(xoml);

			IEnumerable<WorkflowAction> list = collection.Cast<WorkflowAction>().Where(act =>
				!act.IsBuiltin || BuiltInActions.IsCountableBuiltIn(act.ClassName));

			return list.Count();
		}

		#endregion
	}

	/// <summary>
	/// Defines a collection of SharePoint workflow packages.
	/// </summary>
	public class WorkflowPackageCollection : List<WorkflowPackage>
	{
		/// <summary>
		/// Standard constructor.
		/// </summary>
		public WorkflowPackageCollection()
		{
		}
	}
}
