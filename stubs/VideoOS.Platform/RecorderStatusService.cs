// Stand-in for the VideoOS.Platform SDK's recorder status service (see README.md): it serves the
// statuses that SiteData.xml holds for the recording server at that address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace VideoOS.Platform.SDK.Proxy.Status
{
    public abstract class StatusBase
    {
        public DateTime Time;
    }

    public class EventStatus : StatusBase
    {
        public Guid SourceId;
        public Guid EventId;
    }

    public class CameraDeviceStatus : StatusBase
    {
        public Guid DeviceId;
        public bool Started;
    }

    public class RecorderStatusService
    {
        private class Session
        {
            public Guid[] EventIds = new Guid[0];
            public bool Configuration;
            public HashSet<XmlNode> Received = new HashSet<XmlNode>();
        }

        private readonly XmlElement recorder;
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();

        public RecorderStatusService(string address)
        {
            recorder = Environment.Site.SelectNodes("//item").Cast<XmlElement>().First(e => e.GetAttribute("Address") == address);
        }

        public Guid StartStatusSession(string token)
        {
            Guid sessionId = Guid.NewGuid();
            sessions[sessionId] = new Session();
            return sessionId;
        }

        public void SubscribeEventStatus(string token, Guid sessionId, Guid[] eventIds)
        {
            sessions[sessionId].EventIds = eventIds;
        }

        public void SubscribeConfigurationStatus(string token, Guid sessionId, bool subscribe)
        {
            sessions[sessionId].Configuration = subscribe;
        }

        // the subscribed statuses that the session has not yet received
        public StatusBase[] GetStatus(string token, Guid sessionId, int timeoutMs)
        {
            Session session = sessions[sessionId];
            var statuses = new List<StatusBase>();
            foreach (XmlElement e in recorder.SelectNodes("EventStatus"))
            {
                var status = new EventStatus { SourceId = new Guid(e.GetAttribute("SourceId")), EventId = new Guid(e.GetAttribute("EventId")), Time = Time(e) };
                if (session.EventIds.Contains(status.EventId) && session.Received.Add(e))
                {
                    statuses.Add(status);
                }
            }
            foreach (XmlElement e in recorder.SelectNodes("CameraDeviceStatus"))
            {
                if (session.Configuration && session.Received.Add(e))
                {
                    statuses.Add(new CameraDeviceStatus { DeviceId = new Guid(e.GetAttribute("DeviceId")), Started = XmlConvert.ToBoolean(e.GetAttribute("Started")), Time = Time(e) });
                }
            }
            return statuses.ToArray();
        }

        private static DateTime Time(XmlElement e)
        {
            return XmlConvert.ToDateTime(e.GetAttribute("Time"), XmlDateTimeSerializationMode.Utc);
        }
    }
}
