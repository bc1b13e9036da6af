/*
 * Builds the web.config entry that registers MLDXModule, and schedules and waits on timer jobs
 * that apply configuration changes. Deploy and Retract only edit a caller-owned collection of
 * SPWebConfigModification entries, and Deploy puts this entry first. RunModulesFixJob queues
 * MLDXModuleLiftJob to move the entry ahead of the other modules. The wait helpers poll the farm's
 * job definitions until no job of a given type is left or a time limit passes.
 */
using System;
using System.Threading;
using System.Collections.ObjectModel;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace HarePoint.DevExpressSupport
{
	public static class MLDevExpressFix
	{
		/// <summary>
		/// Must stay equal to the name MLDXModuleLiftJob searches for in web.config.
		/// </summary>
		private const string modificationName = "HarePointDevexpressFixModule";
		private const string modificationPath = "configuration/system.webServer/modules";

		/// <summary>
		/// Implement web.config modification to add MLDXModule at first position in modules lists
		/// </summary>
		/// <param name="webConfigModifications"></param>
		/// <param name="modificationOwner">Unique string to filter modifications when retracting</param>
		public static void Deploy(Collection<SPWebConfigModification> webConfigModifications, string modificationOwner)
		{
			// Removing every equal entry before inserting keeps a single copy at index 0, even if
			// Deploy runs repeatedly.
			SPWebConfigModification modification = CreateModification(modificationOwner);
			while (webConfigModifications.Remove(modification)) ;
			if (webConfigModifications.IndexOf(modification) < 0)
				webConfigModifications.Insert(0, modification);
		}

		public static void Retract(Collection<SPWebConfigModification> webConfigModifications, string modificationOwner)
		{
			try
			{
				SPWebConfigModification modification = CreateModification(modificationOwner);
				while (webConfigModifications.Remove(modification)) ;
			}
			catch { }
		}

		private static SPWebConfigModification CreateModification(string modificationOwner)
		{
			// Includes the assembly version, so a build with a new assembly version yields a
			// different entry.
			string moduleType = typeof(MLDXModule).AssemblyQualifiedName;
			SPWebConfigModification modification = new SPWebConfigModification();
			{
				// The name is an XPath test on both attributes. EnsureChildNode adds Value under
				// Path only when no child matches it.
				modification.Name = string.Format("add[@name=\"{0}\"][@type=\"{1}\"]", modificationName, moduleType);
				modification.Owner = modificationOwner;
				modification.Path = modificationPath;
				modification.Sequence = 0;
				modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
				modification.Value = string.Format("<add name=\"{0}\" type=\"{1}\" />", modificationName, moduleType);
			}
			return modification;
		}

		public static void RunModulesFixJob(SPService service)
		{
			MLDXModuleLiftJob job = new MLDXModuleLiftJob(service);
			// A one-time schedule at the current time makes the timer service run the job once at
			// its next chance. Update saves the job to the farm.
			job.Schedule = new SPOneTimeSchedule() { Time = DateTime.Now };
			job.Update();
		}

		private static bool IsJobDefined(SPFarm farm, Type jobType)
		{
			foreach (SPService service in farm.Services)
				foreach (SPJobDefinition job in service.JobDefinitions)
					if (jobType.IsInstanceOfType(job))
						return true;
			return false;
		}

		public static bool IsJobRunning(SPFarm farm, Type jobType)
		{
			foreach (SPService service in farm.Services)
				foreach (SPRunningJob job in service.RunningJobs)
					if (jobType.IsInstanceOfType(job))
						return true;
			return false;
		}

		/// <summary>
		/// Polls every half second and returns once no definition of jobType is left. Only the
		/// sleeps are counted, so a limit of 10 allows at most 20 polls. The real wait is longer by
		/// the time spent enumerating jobs.
		/// </summary>
		public static void WaitForOnetimeJobToFinish(SPFarm farm, Type jobType, byte maximumWaitTime)
		{
			if (farm == null)
				throw new ArgumentNullException("farm");
			float elapsedTime = 0;
			do
			{
				bool jobDefined = IsJobDefined(farm, jobType);
				if (!jobDefined) // job completed
					return;
				IsJobRunning(farm, jobType);
				Thread.Sleep(500);
				elapsedTime += 0.5f;
			}
			while (elapsedTime < maximumWaitTime);
		}

		public static void WaitForWebConfigJobToFinish(SPFarm farm, byte maximumWaitTime)
		{
			// Resolves the SharePoint web.config job type by name from the assembly that defines
			// SPFarm.
			Type jobType = farm.GetType().Assembly.GetType("Microsoft.SharePoint.Administration.SPWebConfigJobDefinition");
			WaitForOnetimeJobToFinish(farm, jobType, maximumWaitTime);
		}
	}
}
