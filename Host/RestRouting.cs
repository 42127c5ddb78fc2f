using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace WelreViaHost
{
    /// <summary>
    /// The webHttp behavior with the routing the REST contract relies on: a literal path segment
    /// outranks a variable in the same position. Mono's selector takes the first template that
    /// matches, so the operations are put in that order before the selector is built. Mono also
    /// unescapes a query string before it splits it at '&amp;' and '=', which cuts a value such as
    /// a filter "Amount = '150'"; string query variables are bound again from the raw query.
    /// Mono's UriTemplate never matches the compound "{XslName}.xsl", so a GET of "name.xsl" at
    /// the root that no template matched goes to that operation, with XslName bound here.
    /// </summary>
    public class RestRoutingBehavior : WebHttpBehavior
    {
        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // OrderByDescending is a stable sort, so templates with equal counts keep their
            // contract order. Example: "Workflows/{Name}/Status" has 2 literal segments and is
            // placed ahead of "Workflows/{Name}/{Version}", which has 1.
            OperationDescription[] Operations = endpoint.Contract.Operations.OrderByDescending(LiteralSegments).ToArray();
            endpoint.Contract.Operations.Clear();
            foreach (OperationDescription Operation in Operations)
            {
                endpoint.Contract.Operations.Add(Operation);
            }
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            IDispatchMessageFormatter Formatter = base.GetRequestDispatchFormatter(operationDescription, endpoint);
            // XslFormatter ignores the base formatter when it binds a request. QueryFormatter
            // wraps every other operation, and when its map is empty it just passes the base
            // binding through.
            if (operationDescription.Name == XslOperation)
            {
                return new XslFormatter(Formatter);
            }
            return new QueryFormatter(Formatter, operationDescription);
        }

        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new XslSelector(endpoint);
        }

        /// <summary>
        /// This equals OperationDescription.Name only while the contract does not rename the
        /// operation through OperationContract(Name = ...).
        /// </summary>
        private const string XslOperation = nameof(WelreVia.ISYSPROWorkflowServiceRest.GetBELMEVELOutputXsl);

        private class XslSelector : WebHttpDispatchOperationSelector
        {
            private readonly string RootPath;

            public XslSelector(ServiceEndpoint Endpoint) : base(Endpoint)
            {
                RootPath = Endpoint.Address.Uri.AbsolutePath.TrimEnd('/') + "/";
            }

            protected override string SelectOperation(ref Message message, out bool uriMatched)
            {
                string Operation = base.SelectOperation(ref message, out uriMatched);
                string Path = message.Headers.To.AbsolutePath;
                // The base selector's result is overridden only when no template matched.
                // "/Rest/Report.xsl" qualifies. "/Rest/a/Report.xsl" fails because a '/' follows
                // the root, and so does "/Rest/Report.XSL", because the suffix test is
                // case-sensitive.
                if (!uriMatched && Path.StartsWith(RootPath) && Path.EndsWith(".xsl") && Path.IndexOf('/', RootPath.Length) < 0)
                {
                    // Reporting a match keeps the request from being answered as an unknown
                    // address.
                    uriMatched = true;
                    return XslOperation;
                }
                return Operation;
            }
        }

        private class XslFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter Formatter;

            public XslFormatter(IDispatchMessageFormatter Formatter)
            {
                this.Formatter = Formatter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // Example: the escaped last segment "My%20Report.xsl" is unescaped to "My
                // Report.xsl". Dropping the 4-character suffix binds "My Report" to parameter 0.
                // This relies on the selector having checked the ".xsl" ending.
                string Segment = Uri.UnescapeDataString(message.Headers.To.Segments.Last());
                parameters[0] = Segment.Substring(0, Segment.Length - ".xsl".Length);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return Formatter.SerializeReply(messageVersion, parameters, result);
            }
        }

        private static string Template(OperationDescription Operation)
        {
            WebGetAttribute Get = Operation.Behaviors.Find<WebGetAttribute>();
            // An operation without WebGet, or without a UriTemplate, gets an empty template. It
            // therefore counts 0 literal segments, sorts last and has no query variables.
            return Get == null || Get.UriTemplate == null ? string.Empty : Get.UriTemplate;
        }

        private static int LiteralSegments(OperationDescription Operation)
        {
            return Template(Operation).Split('?')[0].Split('/').Count(Segment => Segment.Length > 0 && !Segment.Contains("{"));
        }

        private class QueryFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter Formatter;
            /// <summary>
            /// Maps each query key, as written in the template, to the index of the string
            /// parameter it binds. Keys compare case-insensitively.
            /// </summary>
            private readonly Dictionary<string, int> QueryParameters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public QueryFormatter(IDispatchMessageFormatter Formatter, OperationDescription Operation)
            {
                this.Formatter = Formatter;
                string[] Parts = Template(Operation).Split('?');
                foreach (string Pair in Parts.Length > 1 ? Parts[1].Split('&') : new string[0])
                {
                    // Example: for the pair "filter={Filter}", Variable is "Filter" and the key is
                    // "filter". A literal pair such as "mode=full" gives "full", which binds only
                    // if a parameter has that name.
                    string Variable = Pair.Substring(Pair.IndexOf('=') + 1).Trim('{', '}');
                    // Only string parameters of the request message (Messages[0]) are bound again.
                    // Parameters of other types keep the value the base formatter produced.
                    MessagePartDescription Part = Operation.Messages[0].Body.Parts.FirstOrDefault(
                        p => p.Type == typeof(string) && string.Equals(p.Name, Variable, StringComparison.OrdinalIgnoreCase));
                    if (Part != null)
                    {
                        QueryParameters[Pair.Substring(0, Pair.IndexOf('='))] = Part.Index;
                    }
                }
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // The base formatter runs first, so every parameter is filled. The loop below
                // overwrites only the mapped string parameters.
                Formatter.DeserializeRequest(message, parameters);
                // The raw, still-escaped query is split before anything is unescaped, so an
                // encoded '&' or '=' stays inside its value. Example:
                // "?filter=Amount%20%3D%20'150'" is one pair whose value unescapes to "Amount =
                // '150'". A '+' stays a '+', pairs without '=' are skipped, and a repeated key
                // keeps its last value.
                foreach (string Pair in message.Headers.To.Query.TrimStart('?').Split('&').Where(p => p.Contains("=")))
                {
                    int Index;
                    if (QueryParameters.TryGetValue(Uri.UnescapeDataString(Pair.Substring(0, Pair.IndexOf('='))), out Index))
                    {
                        parameters[Index] = Uri.UnescapeDataString(Pair.Substring(Pair.IndexOf('=') + 1));
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return Formatter.SerializeReply(messageVersion, parameters, result);
            }
        }
    }

    /// <summary>
    /// Lets a behaviorExtensions entry in App.config refer to RestRoutingBehavior. BehaviorType and
    /// CreateBehavior have to name the same type.
    /// </summary>
    public class RestRoutingElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(RestRoutingBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new RestRoutingBehavior();
        }
    }
}
