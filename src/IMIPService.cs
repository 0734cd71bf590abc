using System.ServiceModel;
using System.ServiceModel.Web;

using System;
using System.Xml;

namespace XProtectBridge
{
    /// <summary>
    /// Operations served by MIPService. When XPBS_USE_TLS is "true", MIPServiceBehavior inspects
    /// every request first and answers 401 unless a SessionId header equals XPBS_AUTH_KEY. The
    /// string that SetupPollConfigServer returns is the sessionId that PollConfigServer expects.
    /// Poll calls must also pass the same serverId and token used at setup.
    /// </summary>
    [ServiceContract]
    public interface IMIPService
    {
        // HTTP POST
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "")]
        LoginAttributes LoginBasic(string userName, string password, Uri uri);

        // HTTP POST
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "")]
        LoginAttributes LoginWindows(string domain, string username, string password, Uri uri);

        // HTTP POST
        // Response message: none
        // Logout()
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "")]
        void Logout(Uri uri);

        // HTTP GET
        // Response message: XML
        // GetCamerasUser()
        [OperationContract]
        [WebGet(UriTemplate = "")]
        XmlElement GetCamerasUser(string serverId);

        // HTTP GET
        // Response message: XML
        // GetCamerasSystem()
        [OperationContract]
        [WebGet(UriTemplate = "")]
        XmlElement GetCamerasSystem(string serverId);

        // HTTP GET
        // Response message: XML
        // GetServers()
        [OperationContract]
        [WebGet(UriTemplate = "")]
        XmlElement GetServers(string serverId);

        // HTTP GET
        // Response message: XML
        // GetConfiguration()
        [OperationContract]
        [WebGet(UriTemplate = "")]
        XmlElement GetConfiguration();

        // HTTP METHOD GET call
        [OperationContract]
        [WebGet(UriTemplate = "")]
        string SetupPollConfigServer(string rsServerId, string token, string motionStartedId, string motionStoppedId);

        // HTTP METHOD GET call
        [OperationContract]
        [WebGet(UriTemplate = "")]
        string PollConfigServer(string serverId, string sessionId, string token);

        // HTTP METHOD GET call
        [OperationContract]
        [WebGet(UriTemplate = "")]
        string getPresets(string camGuid);
    }
}
