/*
 * Builds one WebServiceHost per service under a shared base address. Each host gets a JSON web
 * behaviour, plus an endpoint behaviour that adds the configured reply headers and turns escaping
 * exceptions into JSON error replies. The constructor reads the optional replyHeaders section
 * once, and every endpoint behaviour holds that same dictionary. Open opens the hosts in the order
 * they were added, and Dispose closes only those that reached Opened. The mobile service uses a
 * custom raw-body binding, the REST and data services keep the web binding with its encoder
 * swapped, and the data service also asks for Basic credentials checked by PasswordValidator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using AlriDor.AS.WCF;
using WCFLib.KSWebAPI.RESTApi;

namespace WCFLib.Start
{
    /// <summary>
    /// Does what IIS and web.config did: opens the mobile, REST and data services under one base
    /// address, each with the configured reply headers.
    /// </summary>
    public class BackEndHost : IDisposable
    {
        public const string MobilePath = "KSWebAPIMob.svc";
        public const string RestPath = "KSWebAPIRest.svc";
        public const string DataPath = "KSWebAPI.svc";

        readonly List<WebServiceHost> hosts = new List<WebServiceHost>();
        readonly Dictionary<string, string> replyHeaders = new Dictionary<string, string>();

        public BackEndHost(Uri baseAddress)
        {
            // A missing section, or one that is not a NameValueCollection, simply means no extra
            // reply headers.
            if (ConfigurationManager.GetSection("replyHeaders") is NameValueCollection headers)
                foreach (string name in headers)
                    replyHeaders[name] = headers[name];

            // The mobile service gets the raw encoder (raw true), so its operations can read the
            // body as bytes.
            WebServiceHost mobile = Add(typeof(KSWebAPIMob), typeof(IKSWebAPIMob), new Uri(baseAddress, MobilePath),
                new CustomBinding(new RawJsonBodyEncodingBindingElement(), new HttpTransportBindingElement { ManualAddressing = true }));
            Add(typeof(KSWebAPIRest), typeof(IKSWebAPIRest), new Uri(baseAddress, RestPath), EmptyBodySafe(new WebHttpBinding()));
            // Basic credentials over plain HTTP (TransportCredentialOnly); the user name and
            // password are checked by PasswordValidator instead of Windows accounts.
            WebServiceHost data = Add(typeof(AlriDor.AS.WCF.KSWebAPI), typeof(IKSWebAPI), new Uri(baseAddress, DataPath), EmptyBodySafe(new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly) { Security = { Transport = { ClientCredentialType = HttpClientCredentialType.Basic } } }));
            data.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            data.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new PasswordValidator();
        }

        /// <summary>The binding with its web encoder wrapped, so that an empty JSON body reaches the operation as IIS passed it.</summary>
        static Binding EmptyBodySafe(WebHttpBinding binding)
        {
            // Converting to a CustomBinding exposes the element list, and the web encoder is
            // replaced at its own index so the other elements keep their order.
            var custom = new CustomBinding(binding);
            int encoder = custom.Elements.IndexOf(custom.Elements.Find<WebMessageEncodingBindingElement>());
            custom.Elements[encoder] = new RawJsonBodyEncodingBindingElement(false);
            return custom;
        }

        public IEnumerable<Uri> Addresses
        {
            // Yields each host's first base address in the order added: mobile, REST, data.
            get { foreach (var host in hosts) yield return host.BaseAddresses[0]; }
        }

        WebServiceHost Add(Type service, Type contract, Uri address, Binding binding)
        {
            var host = new WebServiceHost(service, address);
            // The empty relative address places the endpoint at the host's base address itself.
            ServiceEndpoint endpoint = host.AddServiceEndpoint(contract, binding, "");
            endpoint.Behaviors.Add(new WebHttpBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            endpoint.Behaviors.Add(new ReplyHeadersBehavior(replyHeaders));
            hosts.Add(host);
            return host;
        }

        public void Open()
        {
            // If a host fails to open it throws and later hosts stay unopened; Dispose then closes
            // only the opened ones.
            foreach (var host in hosts)
                host.Open();
        }

        public void Dispose()
        {
            // Close on a Faulted host would throw, so hosts in any state other than Opened are
            // skipped.
            foreach (var host in hosts)
                if (host.State == CommunicationState.Opened)
                    host.Close();
        }

        /// <summary>Puts CustomHeaderMessageInspector on an endpoint, as web.config's behaviour did.</summary>
        class ReplyHeadersBehavior : IEndpointBehavior
        {
            readonly Dictionary<string, string> headers;

            public ReplyHeadersBehavior(Dictionary<string, string> headers)
            {
                this.headers = headers;
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(headers));
                // Added next to the header inspector, so error replies also pass through it and
                // get the same headers.
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new OperationErrorReply());
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        /// <summary>
        /// An exception that leaves an operation becomes an error reply (500 unless the operation set
        /// an error status) with its message as JSON; the reply carries the HTTP properties the header inspector needs.
        /// </summary>
        class OperationErrorReply : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                // Returning true marks the error as handled, so the channel is not aborted for it.
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                // The body is the exception message as a JSON string, so a message Bad input is
                // sent as "Bad input" in quotes.
                fault = Message.CreateMessage(version, null, error.Message, new DataContractJsonSerializer(typeof(string)));
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                // An error status that the operation set before it threw (406 for a wrong header) stays.
                HttpStatusCode status = WebOperationContext.Current?.OutgoingResponse.StatusCode ?? HttpStatusCode.OK;
                // Any status below 400 becomes 500, including OK when there is no web context; for
                // example 406 stays 406 and 200 becomes 500.
                var http = new HttpResponseMessageProperty { StatusCode = (int)status >= 400 ? status : HttpStatusCode.InternalServerError };
                http.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
                fault.Properties.Add(HttpResponseMessageProperty.Name, http);
            }
        }
    }
}
