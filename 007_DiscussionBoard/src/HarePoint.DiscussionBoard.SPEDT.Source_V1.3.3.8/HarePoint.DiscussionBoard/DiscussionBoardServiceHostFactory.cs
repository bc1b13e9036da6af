/*
 * A WCF host factory that makes service activation create a DiscussionBoardServiceHost for the
 * requested service type and base addresses, instead of the base class's default host.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Microsoft.SharePoint.Client.Services;

namespace HarePoint.DiscussionBoard
{
    public class DiscussionBoardServiceHostFactory : MultipleBaseAddressWebServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new DiscussionBoardServiceHost(serviceType, baseAddresses);
        }
    }
}
