/*
 * Adds a fixed set of HTTP headers to every reply a WCF dispatcher sends. The constructor stores
 * the header dictionary, AfterReceiveRequest does nothing with incoming requests, and
 * BeforeSendReply copies each entry into the reply's HTTP response property.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace AlriDor.AS.WCF
{
    public class CustomHeaderMessageInspector : IDispatchMessageInspector
    {
        Dictionary<string, string> requiredHeaders;
        public CustomHeaderMessageInspector(Dictionary<string, string> headers)
        {
            // A null dictionary is replaced by an empty one, so replies then pass through without
            // added headers.
            this.requiredHeaders = headers ?? new Dictionary<string, string>();
        }

        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Returns null, so BeforeSendReply receives null as its correlationState and does not
            // use it.
            return null;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // A reply without an "httpResponse" property gets one. Every configured header is added to
            // each outgoing reply.
            object property;
            HttpResponseMessageProperty httpHeader = reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property) ? property as HttpResponseMessageProperty : null;
            if (httpHeader == null)
            {
                httpHeader = new HttpResponseMessageProperty();
                reply.Properties[HttpResponseMessageProperty.Name] = httpHeader;
            }
            foreach (var Item in requiredHeaders)
            {
                httpHeader.Headers.Add(Item.Key, Item.Value);
            }
        }
    }
}
