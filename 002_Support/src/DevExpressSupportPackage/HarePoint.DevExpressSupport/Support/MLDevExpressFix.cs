/*
 * Manages a web.config entry that registers the MLDXModule HTTP module under
 * system.webServer/modules, and schedules and waits on the timer jobs that apply such changes.
 * Deploy and Retract edit a collection of SPWebConfigModification objects passed in by the caller.
 * Both build the entry through CreateModification, so the value that is added is the same one that
 * is removed. RunModulesFixJob schedules an MLDXModuleLiftJob to run once right away. The wait
 * helpers poll the farm's services until no job of a given type is defined or a time limit passes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.DevExpressSupport
{
    public static class MLDevExpressFix
    {
        /// <summary>
        /// Module name written into the add element; MLDXModuleLiftJob looks up the same literal
        /// when it reorders the modules section.
        /// </summary>
        private static string modificationName = "HarePointDevexpressFixModule";
        private static string modificationPath = "configuration/system.webServer/modules";

        /// <summary>
        /// Removes every entry equal to the new one before inserting it at index 0, so repeated
        /// calls leave a single copy at the head of the collection.
        /// </summary>
        public static void Deploy(Collection<SPWebConfigModification> webConfigModifications, string modificationOwner)
        {
            SPWebConfigModification modificaton = CreateModification(modificationOwner);
            while (webConfigModifications.Remove(modificaton))
            { }
            if (webConfigModifications.IndexOf(modificaton) < 0)
                webConfigModifications.Insert(0, modificaton);
        }
        /// <summary>
        /// Any exception is swallowed, so a failed removal never stops the caller.
        /// </summary>
        public static void Retract(Collection<SPWebConfigModification> webConfigModifications, string modificationOwner)
        {
            try
            {
                SPWebConfigModification modificaton = CreateModification(modificationOwner);
                while (webConfigModifications.Remove(modificaton))
                { }
            }
            catch (Exception)
            {
            }
        }

        private static SPWebConfigModification CreateModification(string modificationOwner)
        {
            string classDef = "HarePoint.DevExpressSupport.MLDXModule, HarePoint.DevExpressSupport, Version=1.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db";
            // EnsureChildNode, with a Name that matches both the name and type attributes, means
            // the add element is created only if no identical child already exists under the
            // modules path.
            SPWebConfigModification result = new SPWebConfigModification()
            {
                Name = string.Format("add[@name=\"{0}\"][@type=\"{1}\"]", modificationName, classDef),
                Owner = modificationOwner,
                Path = modificationPath,
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = string.Format("<add name=\"{0}\" type=\"{1}\" />", modificationName, classDef)
            };
            return result;
        }

        public static void  RunModulesFixJob(SPService service)
        {
            MLDXModuleLiftJob job = new MLDXModuleLiftJob(service);
            job.Schedule = new SPOneTimeSchedule { Time = DateTime.Now };
            job.Update();
        }

        /// <summary>
        /// Scans the job definitions of every service in the farm and returns true on the first one
        /// that is an instance of jobType, subclasses included.
        /// </summary>
        private static bool IsJobDefined(SPFarm farm, Type jobType)
        {
            foreach (var service in farm.Services)
            {
                SPJobDefinitionCollection jobs = service.JobDefinitions;
                foreach (SPJobDefinition job in jobs)
                {
                    if (jobType.IsInstanceOfType(job))
                        return true;
                }
            }
            return false;
        }

        public static bool IsJobRunning(SPFarm farm, Type jobType)
        {
            foreach (var service in farm.Services)
            {
                var srunning = service.RunningJobs;
                foreach (SPRunningJob job in srunning)
                {
                    if (jobType.IsInstanceOfType(job))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls every 500 ms and returns once no job of jobType is defined or the elapsed time
        /// reaches maximumWaitTime seconds, which a byte caps at 255. For example, a limit of 3
        /// allows at most six sleeps. Because the loop condition is tested only after the first
        /// sleep, a limit of 0 still sleeps once while such a job exists.
        /// </summary>
        public static void WaitForOnetimeJobToFinish(SPFarm farm, Type jobType, byte maximumWaitTime)
        {
            if (farm == null) throw new ArgumentNullException("farm");

            float waitTime = 0;

            do
            {
                if (!IsJobDefined(farm, jobType))
                    break;
                IsJobRunning(farm, jobType);

                System.Threading.Thread.Sleep(500);
                waitTime += 0.5f;

            } while (waitTime < maximumWaitTime);

        }
        public static void WaitForWebConfigJobToFinish(SPFarm farm, byte maximumWaitTime)
        {
            // The job type is looked up by name in the SharePoint assembly that defines SPFarm,
            // since it is not referenced directly here.
            Type t = farm.GetType().Assembly.GetType("Microsoft.SharePoint.Administration.SPWebConfigJobDefinition");
            WaitForOnetimeJobToFinish(farm, t, maximumWaitTime);
        }
    }
}
