/*
 * Exposes the video management SDK as a web service. The login methods register a server with the
 * SDK environment and return the cached token, and the query methods walk the SDK configuration
 * tree and write items as XML under a "root" element. A pair of status methods opens a recorder
 * status session and then drains it. Login comes first, since later queries read what the SDK
 * loaded for the site, and SetupPollConfigServer must run for a recorder before PollConfigServer
 * reuses its client from the shared static map.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

using System.Xml;

// only the things specific to XProtect SDK
using VideoOS.Platform;
using VideoOS.Platform.Login;
using Env = VideoOS.Platform.SDK.Environment;
using VideoOS.Platform.SDK.Proxy.Status;

namespace XProtectBridge
{
    /// <summary>
    /// The attribute makes WCF attach MIPServiceBehavior to this service; Program.GetHost removes
    /// it by type and adds a fresh instance in its place.
    /// </summary>
    [MIPServiceBehavior]
    class MIPService : IMIPService
    {
        /// <summary>
        /// Shared by all service instances and keyed by the recorder id text given to
        /// SetupPollConfigServer; a second setup for the same id replaces the stored client, and
        /// PollConfigServer reads the client from here.
        /// </summary>
        public static Dictionary<string, RecorderStatusService> rsClients = new Dictionary<string, RecorderStatusService>();

        /// <summary>
        /// Builds a Basic credential cache for the uri, registers the server with the SDK, then
        /// logs in through invokeLogin, which removes the registration again if login fails.
        /// </summary>
        public LoginAttributes LoginBasic(string userName, string password, Uri uri)
        {
            // Trusted token still needs credentials. See https://doc.developer.milestonesys.com/html/index.html?login/mip_logins.htm%3FTocPath%3DXProtect%2520SDK%7C_____1

            var cache = VideoOS.Platform.Login.Util.BuildCredentialCache(uri, userName, password, "Basic");
            VideoOS.Platform.SDK.Environment.AddServer(uri, cache, false); 
            return invokeLogin(uri);
        }

        public LoginAttributes LoginWindows(string domain, string username, string password, Uri uri)
        {
            // Windows credentials carry the domain alongside user name and password; the rest
            // follows the same register-then-login path as LoginBasic.
            var credential = new NetworkCredential(username,  password, domain);
            VideoOS.Platform.SDK.Environment.AddServer(uri, credential, false);
            return invokeLogin(uri);
        }

        public void Logout(Uri uri)
        {
            // Logout comes before RemoveServer, the reverse of the AddServer then Login order used
            // by the login methods.
            VideoOS.Platform.SDK.Environment.Logout(uri);
            VideoOS.Platform.SDK.Environment.RemoveServer(uri);
        }

        public XmlElement GetCamerasUser(string serverId)
        {
            return GetCameras(serverId, ItemHierarchy.UserDefined);
        }

        public XmlElement GetCamerasSystem(string serverId)
        {
            return GetCameras(serverId, ItemHierarchy.SystemDefined);
        }

        private XmlElement GetCameras(string serverId, ItemHierarchy hierarchy) // with ItemHierarchy.SystemDefined the microphone ids do not match in events
        {
            // FindServer searches this list for the item whose object id equals serverId, and that
            // item's children are serialized as the cameras.
            var items = Configuration.Instance.GetItemsByKind(Kind.Camera, hierarchy);
            // If no id matches, FindServer returns null and site.GetChildren() throws, so serverId
            // must be the site id returned at login.
            var site = FindServer(serverId, items);
            var cameras = site.GetChildren();

            // Deep serialization nests each camera's own children inside its element.
            return SerializeList(cameras, true).DocumentElement;
        }

        public XmlElement GetServers(string serverId)
        {
            var items = Configuration.Instance.GetItems(ItemHierarchy.SystemDefined); // with ItemHierarchy.UserDefined the recorder ids do not match in camera serialization
            var site = FindServer(serverId, items);
            XmlDocument doc = MakeNewXmlDocument();

            // Only direct children of kind Server are kept, and they are serialized shallow, so
            // each server element has no nested items.
            foreach (Item child in site.GetChildren())
            {
                if (child.FQID.Kind.Equals(Kind.Server))
                {
                    SerializeItem(doc, child, false); //lists recording server & sequence server
                }
            }

            return doc.DocumentElement;
        }

        public XmlElement GetConfiguration() {
            // Serializes the whole system-defined tree, every item in the list with all its
            // descendants, into one document, so the output grows with the size of the
            // installation.
            var items = Configuration.Instance.GetItems(ItemHierarchy.SystemDefined);
            return SerializeList(items, true).DocumentElement;
        }

        private LoginAttributes invokeLogin(Uri uri)
        {
            try
            {
                // On a failed login the server registered by the caller is removed again so a
                // rejected uri does not stay in the SDK environment, and the exception goes back
                // to the client.
                Env.Login(uri, false);
            }
            catch (Exception ex)
            {
                Env.RemoveServer(uri);
                throw ex;
            }
            return GetLoginAttributes(uri);
        }

        private LoginAttributes GetLoginAttributes(Uri uri)
        {
            // Login settings are cached per host, so the lookup uses uri.DnsSafeHost rather than
            // the full uri.
            var loginSettings = LoginSettingsCache.GetLoginSettings(uri.DnsSafeHost);
            // TokenTimeToLive is sent as whole milliseconds left until the expiry time: an expiry
            // 30 minutes after now gives "1800000", and an expiry already passed gives a negative
            // number.
            return new LoginAttributes()
            {
                Token = loginSettings.Token,
                TokenTimeToLive = ((long)loginSettings.TokenTimeToLive.Subtract(DateTime.UtcNow).TotalMilliseconds).ToString(),
                uri = loginSettings.Uri,
                serverid = loginSettings.Guid.ToString()
            };
        }

        private XmlDocument MakeNewXmlDocument()
        {
            var doc = new XmlDocument();
            // SerializeItem appends to DocumentElement, so every document made here needs this
            // root element before any item is added.
            doc.AppendChild(doc.CreateElement("root"));
            return doc;
        }

        // FindServer actually finds siteId which is in Environment.Login(uri) response
        private Item FindServer(string serverId, List<Item> list)
        {
            // Compares the id's default Guid text, lowercase and hyphenated, to serverId with an
            // exact match; the first matching item wins, and null comes back when none match.
            foreach (Item item in list) {
                if (item.FQID.ObjectId.ToString().Equals(serverId))
                {
                    return item;
                }
            }
            return null;
        }

        private XmlDocument SerializeList(List<Item> list, bool deep)
        {
            XmlDocument doc = MakeNewXmlDocument();
            // Each item becomes one child of root, in list order.
            foreach(Item item in list)
            {
                SerializeItem(doc, item, deep);
            }
            return doc;
        }

        private void SerializeItem(XmlDocument parent, Item item, bool deep)
        {
            XmlDocument doc = new XmlDocument();
            // Item.Serialize() yields an XML string; loading it into its own document lets
            // children be appended under this item's element before it is copied over.
            doc.LoadXml(item.Serialize());

            if (deep)
            {
                // The recursive call passes this item's document as the parent, so children land
                // inside the item element: a site with two cameras becomes root, then site, then
                // both cameras inside it.
                foreach (Item child in item.GetChildren())
                {
                    SerializeItem(doc, child, deep);
                }
            }

            // Nodes cannot be appended across XmlDocument instances, so the element is imported
            // with a deep copy, nested children included, and then placed under the parent's root.
            XmlNode node = parent.ImportNode(doc.DocumentElement, true);
            parent.DocumentElement.AppendChild(node);
        }

        /// <summary>
        /// Opens a status session on the recorder with the caller's token, subscribes it to the two
        /// motion event ids and to configuration status, and stores the client; the returned
        /// session id must be passed back to PollConfigServer. A malformed id text makes the Guid
        /// constructor throw FormatException.
        /// </summary>
        public string SetupPollConfigServer(string rsServerId, string token, string motionStartedId, string motionStoppedId)
        {
            // see RecorderStatusServiceDemOS
            Item recorder = Configuration.Instance.GetItem(new Guid(rsServerId), Kind.Server);
            // The client connects to the recorder item's "Address" property, so rsServerId must be
            // the id of a Server item.
            RecorderStatusService rsClient = new RecorderStatusService(recorder.Properties["Address"]);
            Guid rsSessionId = rsClient.StartStatusSession(token);
            var eventIds = new Guid[] { new Guid(motionStartedId), new Guid(motionStoppedId) };
            rsClient.SubscribeEventStatus(token, rsSessionId, eventIds);
            rsClient.SubscribeConfigurationStatus(token, rsSessionId, true);
            // Storing under the same string the client later passes to PollConfigServer is what
            // links the two calls.
            rsClients[rsServerId] = rsClient;

            return rsSessionId.ToString();
        }

        public string PollConfigServer(string serverId, string sessionId, string token)
        {
            RecorderStatusService rsClient;
            string result = "<root>";
            // TryGetValue leaves rsClient null when no setup ran for serverId, so
            // SetupPollConfigServer must come first for the same id.
            rsClients.TryGetValue(serverId, out rsClient);
            // Each returned status becomes one Events element; types are compared exactly, so
            // statuses of any other type, subclasses included, are left out.
            foreach (StatusBase item in rsClient.GetStatus(token, new Guid(sessionId), 5000))
            {
                if (item.GetType() == typeof(EventStatus))
                {
                    var eventStatus = (EventStatus)item;
                    result += "<Events>";
                    result += "<SourceId>" + eventStatus.SourceId.ToString() + "</SourceId>";
                    result += "<EventId>" + eventStatus.EventId.ToString() + "</EventId>";
                    // The "u" format ends with a Z, as in yyyy-MM-dd HH:mm:ssZ; cutting the last
                    // character leaves yyyy-MM-dd HH:mm:ss.
                    var timestamp = eventStatus.Time.ToString("u");
                    result += "<Timestamp>" + timestamp.Substring(0, timestamp.Length - 1) + "</Timestamp>";
                    result += "</Events>";
                }
                else if (item.GetType() == typeof(CameraDeviceStatus)) // Status events have different structure
                {
                    var cameraStatus = (CameraDeviceStatus)item;
                    result += "<Events>";
                    result += "<SourceId>" + cameraStatus.DeviceId.ToString() + "</SourceId>";
                    // For camera statuses the EventId element carries the text of Started instead
                    // of an event Guid.
                    result += "<EventId>" + cameraStatus.Started.ToString() + "</EventId>";
                    var timestamp = cameraStatus.Time.ToString("u");
                    result += "<Timestamp>" + timestamp.Substring(0, timestamp.Length - 1) + "</Timestamp>";
                    result += "</Events>";
                }
            }
            result += "</root>";
            return result;
        }

        public string getPresets(string camGuid)
        {
            string presets = "";
            // Preset names are the camera item's child names joined with ";": children named A, B
            // and C give "A;B;C", and a camera with no children gives an empty string.
            var children = Configuration.Instance.GetItem(new Guid(camGuid), Kind.Camera).GetChildren();
            if (children == null || children.Count == 0)
            {
                return presets;
            }
            
            foreach (var child in children)
            {
                if (presets.Equals(""))
                {
                    presets += child.Name;
                }
                else
                {
                    presets += ";" + child.Name;
                }
            }
            return presets;
        }

        public static void close()
        {
            // Called from Program.Main after the host has closed, ending the SDK session with the
            // parameterless Logout.
            VideoOS.Platform.SDK.Environment.Logout();
        }
    }

    // https://msdn.microsoft.com/en-us/library/ms750530(v=vs.110).aspx
    // https://msdn.microsoft.com/en-us/library/ms735093(v=vs.110).aspx
    // https://stackoverflow.com/questions/203084/how-do-i-add-a-custom-soap-header-to-a-wcf-client-request
    internal class MIPServiceBehavior : Attribute, IDispatchMessageInspector, IServiceBehavior, IErrorHandler
    {
        /// <summary>
        /// AfterReceiveRequest looks the header up by both name and namespace, so a sender must use
        /// exactly these two values.
        /// </summary>
        private const string CUSTOM_HEADER_NAME = "SessionId";
        private const string CUSTOM_HEADER_NAMESPACE = "http://tempuri.org/";

        // The IDispatchMessageInspector interface allows the developer to inspect (and possibly change)
        // Message objects after they have been received and before they are dispatched to the service operation
        // required by IDispatchMessageInspector
        // remote client --(request)-> message inspector --> operation
        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // header injected by connector plugin, when running as HTTPS
            String use_tls = System.Environment.GetEnvironmentVariable("XPBS_USE_TLS");
            // The test is case-sensitive: only the exact text "true" turns the check on, and an
            // unset or different value lets every request through unchecked.
            if ("true".Equals(use_tls))
            {
                var msgHeaders = request.Headers;
                if (msgHeaders.FindHeader(CUSTOM_HEADER_NAME, CUSTOM_HEADER_NAMESPACE) > -1)
                {
                    String authKey = System.Environment.GetEnvironmentVariable("XPBS_AUTH_KEY"); // this key is randomly generated at server start-up.
                                                                                                 // So it will refuse connection from all but Recording Server launching it.
                    var val = msgHeaders.GetHeader<string>(CUSTOM_HEADER_NAME, CUSTOM_HEADER_NAMESPACE);
                    // When XPBS_AUTH_KEY is unset, Equals(null) is false, so every request
                    // carrying the header is refused.
                    if (!val.Equals(authKey))
                    {
                        // https://stackoverflow.com/questions/240356/wcf-unauthorized-access-and-return-http-error-403
                        OperationContext.Current.RequestContext.Reply(getHttpResponseMessage(ref request, 401, "unauthorized user"));
                        // The 401 has already been sent through RequestContext.Reply; throwing
                        // keeps the operation from running, and HandleError treats this exception
                        // type as handled.
                        throw new UnauthorizedAccessException("unauthorized user");
                    }
                    // otherwise allow connection through
                }
                else
                {
                    // A request with no SessionId header gets the same 401 as one with a wrong
                    // key.
                    OperationContext.Current.RequestContext.Reply(getHttpResponseMessage(ref request, 401, "unauthorized user"));
                    throw new UnauthorizedAccessException("unauthorized user");
                }
            }
            // No correlation state is needed, since BeforeSendReply does nothing with it.
            return null;
        }

        // required by IDispatchMessageInspector
        // operation --(response)-> message inspector --> remote client
        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            
        }

        private System.ServiceModel.Channels.Message getHttpResponseMessage(ref System.ServiceModel.Channels.Message request,
            int statusCode, string errorMessage)
        {
            // The reply reuses the request's message version and action, with the error text as
            // its body.
            var response = System.ServiceModel.Channels.Message.CreateMessage(request.Version, request.Headers.Action, errorMessage);
            var rmp = new System.ServiceModel.Channels.HttpResponseMessageProperty();
            rmp.StatusCode = (HttpStatusCode)statusCode;
            // "httpResponse" is the property name WCF reads for the HTTP status, which is what
            // turns this reply into a 401 instead of a 200.
            response.Properties["httpResponse"] = rmp;
            return response;
        }

        // https://msdn.microsoft.com/en-us/library/system.servicemodel.dispatcher.idispatchmessageinspector(v=vs.110).aspx
        // required by IServiceBehavior, we want to add message inspector to existing endpoint dispatchers,

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
            
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher cd = cdb as ChannelDispatcher;
                foreach (System.ServiceModel.Dispatcher.EndpointDispatcher ed in cd.Endpoints)
                {
                    // The inspector goes on every endpoint of every channel dispatcher, so all
                    // operations pass through AfterReceiveRequest before dispatch.
                    ed.DispatchRuntime.MessageInspectors.Add(this);
                }
                // Registered per channel dispatcher so HandleError sees exceptions from all of its
                // endpoints.
                cd.ErrorHandlers.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            
        }

        // required by IErrorHandler: a refused call has had its 401 reply already, so no fault is sent for it
        public bool HandleError(Exception error)
        {
            // Any other exception returns false, which keeps WCF's own handling for it.
            return error is UnauthorizedAccessException;
        }

        public void ProvideFault(Exception error, System.ServiceModel.Channels.MessageVersion version, ref System.ServiceModel.Channels.Message fault)
        {
            
        }
    }
}
