/*
 * Registers the DevExpress ASPxHttpHandlerModule in web.config through SharePoint's web.config
 * modification collection, once as a handler answering GET requests for DX.ashx and once as a
 * module. Each class builds its single entry in CreateModification. Deploy removes matching
 * entries and then adds one, and Retract removes them. Neither class persists anything, so the
 * caller has to call Update and ApplyWebConfigModifications on the owning service afterwards.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.DevExpressUtils;

namespace HarePoint.KnowledgeBase.DevExpressUtils
{
    public static class DevExpressHttpHandler
    {
        const string ModificationName = "HarePointKnowledgeBaseASPxHttpHandlerModule2";
        const string ModificationPath = "configuration/system.webServer/handlers";
        const string ModificationOwner = "HarePointKnowledgeBase";

        public static void Deploy(Collection<SPWebConfigModification> webConfigModifications)
        {
            // Remove is repeated until it reports no match, so every matching earlier copy is
            // cleared before the IndexOf test guards the single Add. Both calls match through the
            // collection's equality test on modification objects.
            SPWebConfigModification modification = CreateModification();

            while (webConfigModifications.Remove(modification)) ;
            if (webConfigModifications.IndexOf(modification) < 0)
            {
                webConfigModifications.Add(modification);
            }
        }

        /// <summary>
        /// Errors are only logged, so retracting this entry never stops the caller from retracting
        /// the others.
        /// </summary>
        public static void Retract(Collection<SPWebConfigModification> webConfigModifications)
        {
            try
            {
                SPWebConfigModification modification = CreateModification();
                while (webConfigModifications.Remove(modification)) ;
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex);
            }
        }

        private static SPWebConfigModification CreateModification()
        {
            // This assembly-qualified name is pinned to one DevExpress build. A library upgrade
            // needs this string changed here and in DevExpressHttpModule.
            string devExpressClassName = @"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.1, Version=12.1.11.0, Culture=neutral, PublicKeyToken=c350d55b9850baf2";

            // With EnsureChildNode, Name is the selector SharePoint uses under Path to find an
            // existing node, and Value is the XML added when none matches. Both embed the same
            // name and type, so the selector finds the node that Value creates.
            SPWebConfigModification modification = new SPWebConfigModification
            {
                Name = string.Format("add[@name=\"{0}\"][@type=\"{1}\"]", ModificationName, devExpressClassName),
                Owner = ModificationOwner,
                Path = ModificationPath,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = String.Format(@"<add name=""{0}"" type=""{1}"" verb=""GET"" path=""DX.ashx"" />", ModificationName, devExpressClassName)
            };
            return modification;
        }
    }

    public static class DevExpressHttpModule
    {
        const string ModificationName = "HarePointKnowledgeBaseASPxHttpHandlerModule2";
        const string ModificationPath = "configuration/system.webServer/modules";
        const string ModificationOwner = "HarePointKnowledgeBase";

        public static void Deploy(Collection<SPWebConfigModification> webConfigModifications)
        {
            SPWebConfigModification modification = CreateModification();

            while (webConfigModifications.Remove(modification)) ;
            if (webConfigModifications.IndexOf(modification) < 0)
            {
                webConfigModifications.Add(modification);
            }
        }

        public static void Retract(Collection<SPWebConfigModification> webConfigModifications)
        {
            try
            {
                SPWebConfigModification modification = CreateModification();
                while (webConfigModifications.Remove(modification)) ;
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex);
            }
        }

        private static SPWebConfigModification CreateModification()
        {
            // This is the same type string as in the handler entry, so the two have to be kept in
            // step.
            string devExpressClassName = @"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.1, Version=12.1.11.0, Culture=neutral, PublicKeyToken=c350d55b9850baf2";

            SPWebConfigModification modification = new SPWebConfigModification
            {
                Name = string.Format("add[@name=\"{0}\"][@type=\"{1}\"]", ModificationName, devExpressClassName),
                Owner = ModificationOwner,
                Path = ModificationPath,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = String.Format(@"<add name=""{0}"" type=""{1}"" />", ModificationName, devExpressClassName)
            };
            return modification;
        }
    }
}
