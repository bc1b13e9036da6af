/*
 * Provisions a new web only when the provisioning data carries the expected marker string. It then
 * applies the named site template and adds a feature by its ID, in that order.
 */
using Microsoft.SharePoint;
using System;
using System.Xml.Serialization;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase.Deployment
{
    public class HKBWebProvisioningProvider : SPWebProvisioningProvider
    {
        public override void Provision(SPWebProvisioningProperties props)
        {
            if ("HarePointKnowledgeBase_WebProvisioningProvider_NewWeb" != props.Data)
                return;

            props.Web.ApplyWebTemplate("STS#1");
            props.Web.Features.Add(new Guid("38039650-8090-45a4-9ac1-ff77cc67f237"));
        }
    }
}
