using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;

namespace HarePoint.UserCatalog.OnlineStatus.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("138d563b-aa66-4a00-a68c-5ee5ee37fd7d")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
       public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         SPSite site = properties.Feature.Parent as SPSite;
         SPWeb rootWeb = site.RootWeb;
         bool valueOld = rootWeb.AllowUnsafeUpdates;
     
           {
               {
                   rootWeb.Properties[string.Format("{0}_lastactivity", Globals.FeatureId)] = "";
                   rootWeb.Properties.Update();
               }
           }
           rootWeb.AllowUnsafeUpdates = valueOld;
      }

      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
          SPSite site = properties.Feature.Parent as SPSite;
          SPWeb rootWeb = site.RootWeb;
          bool valueOld = rootWeb.AllowUnsafeUpdates;

          {
              {
                  rootWeb.Properties[string.Format("{0}_lastactivity", Globals.FeatureId)] = null;
                  rootWeb.Properties.Update();

                  rootWeb.AllowUnsafeUpdates = false;
                  rootWeb.AllowUnsafeUpdates = true;

                  rootWeb.AllProperties.Remove(string.Format("{0}_lastactivity", Globals.FeatureId));
                  rootWeb.Update();

                  rootWeb.AllowUnsafeUpdates = valueOld;
              }
          }
           
      }
   }
}
