/*
 * Declares a refresh-rate setting, the display layouts, and two WCF contracts that exchange JSON
 * over HTTP: one returns destination URLs, the other looks up users and reports whether an email
 * server is set.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.ServiceModel.Channels;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.WebPartPages;
using System.Web;

namespace HarePoint.DiscussionBoard
{
    /// <summary>
    /// Each member carries a Description string, not display text, and its numeric value is
    /// explicit and non-consecutive, so any integer cast to this enum must be one of those exact
    /// numbers.
    /// </summary>
    public enum RefreshFrequency
    {
        [Description("UpdateFrequencyVeryOften")]
        VeryOften = 1,

        [Description("UpdateFrequencyOften")]
        Often = 5,

        [Description("UpdateFrequencyNormal")]
        Normal = 10,

        [Description("UpdateFrequencyRarely")]
        Rarely = 30,

        [Description("UpdateFrequencyVeryRarely")]
        VeryRarely = 60,
    }

    /// <summary>
    /// Explicit values keep each integer tied to the same layout even if members are reordered.
    /// </summary>
    public enum View
    {
        Flat = 0,
        Tree = 1,
        List = 2,
        Cover = 3,
        Table = 4,
        Block = 5
    }


    [ServiceContract]
    public interface IService
    {
        /// <summary>
        /// WebInvoke with no Method means POST, so clients must post to /GetDestinationUrl.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetDestinationUrl", ResponseFormat = WebMessageFormat.Json)]
        DestinationUrls GetDestinationUrl();
    }

    /// <summary>
    /// Client service is used to deal with data and features requiring client context
    /// </summary>
    [ServiceContract]
    public interface IClientService
    {
        /// <summary>
        /// With no UriTemplate the path is the operation name, and the wrapped request means the
        /// JSON body names the parameter, for example {"id": 5}.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        User GetUserItem(int id);

        /// <summary>
        /// The body wraps the list under its parameter name, for example {"ids": [3, 7]}.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        List<User> GetUserItems(List<int> ids);

        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        bool IsEmailServerSet();
    }
}
