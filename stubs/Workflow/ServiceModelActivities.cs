// STAND-IN for Windows Workflow Foundation 4, part 2 (see Activities.cs): the messaging
// activities and the hosting. A net.pipe address is carried over .NET remoting IPC, on a port
// whose name is made from the address. The host answers each Receive operation of the workflow
// with the content it got; its control endpoint fails for an empty instance id.
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml.Linq;

namespace System.ServiceModel.Activities
{
    public class Endpoint
    {
        public Binding Binding { get; set; }

        public Uri AddressUri { get; set; }
    }

    public abstract class SendContent
    {
        public static SendMessageContent Create(InArgument message)
        {
            return new SendMessageContent { Message = message };
        }
    }

    public class SendMessageContent : SendContent
    {
        public InArgument Message { get; set; }
    }

    public abstract class ReceiveContent
    {
        public static ReceiveMessageContent Create(OutArgument message)
        {
            return new ReceiveMessageContent { Message = message };
        }
    }

    public class ReceiveMessageContent : ReceiveContent
    {
        public OutArgument Message { get; set; }
    }

    public class ReceiveParametersContent : ReceiveContent
    {
        public ReceiveParametersContent(IDictionary<string, OutArgument> parameters)
        {
            Parameters = parameters;
        }

        public IDictionary<string, OutArgument> Parameters { get; private set; }
    }

    public class Send : Activity
    {
        public string OperationName { get; set; }

        public XName ServiceContractName { get; set; }

        public Endpoint Endpoint { get; set; }

        public SendMessageContent Content { get; set; }
    }

    public class ReceiveReply : Activity
    {
        public Send Request { get; set; }

        public ReceiveMessageContent Content { get; set; }
    }

    public class Receive : Activity
    {
        public string OperationName { get; set; }

        public XName ServiceContractName { get; set; }

        public ReceiveContent Content { get; set; }
    }

    public class WorkflowControlEndpoint
    {
        public WorkflowControlEndpoint(Binding binding, EndpointAddress address)
        {
            Binding = binding;
            Address = address;
        }

        public Binding Binding { get; private set; }

        public EndpointAddress Address { get; private set; }
    }

    public class WorkflowControlClient
    {
        private readonly WorkflowControlEndpoint endpoint;

        public WorkflowControlClient(WorkflowControlEndpoint workflowEndpoint)
        {
            endpoint = workflowEndpoint;
        }

        public void Terminate(Guid instanceId, string reason)
        {
            // The reason is not sent and no instance is stopped: the call only throws when the
            // host's control endpoint rejects it, as it does for an empty id.
            PipeEndpoint.Connect(endpoint.Address.Uri.ToString()).Control("Terminate", instanceId);
        }

        public void Unsuspend(Guid instanceId)
        {
            PipeEndpoint.Connect(endpoint.Address.Uri.ToString()).Control("Unsuspend", instanceId);
        }
    }

    public class WorkflowServiceHost
    {
        private readonly Dictionary<string, XName> endpoints = new Dictionary<string, XName>();
        private readonly List<System.Runtime.Remoting.Channels.IChannel> channels = new List<System.Runtime.Remoting.Channels.IChannel>();
        private readonly List<PipeEndpoint> listeners = new List<PipeEndpoint>();

        public WorkflowServiceHost(Activity activity, params Uri[] baseAddresses)
        {
            // The base addresses are ignored, so each endpoint address must be given whole; WF
            // resolves relative endpoint addresses against them.
            Workflow = activity;
            Description = new ServiceDescription();
            State = CommunicationState.Created;
        }

        public ServiceDescription Description { get; private set; }

        public CommunicationState State { get; private set; }

        public void AddServiceEndpoint(XName serviceContractName, Binding binding, string address)
        {
            // The binding is ignored; every endpoint is served over IPC whatever binding it names.
            endpoints.Add(address, serviceContractName);
        }

        /// <summary>The control endpoint is kept with no contract.</summary>
        public void AddServiceEndpoint(WorkflowControlEndpoint endpoint)
        {
            endpoints.Add(endpoint.Address.Uri.ToString(), null);
        }

        public void Open()
        {
            foreach (KeyValuePair<string, XName> endpoint in endpoints)
            {
                string port = PipeEndpoint.PortName(endpoint.Key);
                IpcServerChannel channel = new IpcServerChannel(port, port);
                ChannelServices.RegisterChannel(channel, false);
                channels.Add(channel);
                PipeEndpoint listener = new PipeEndpoint(this, endpoint.Value);
                RemotingServices.Marshal(listener, port);
                listeners.Add(listener);
            }
            State = CommunicationState.Opened;
        }

        public void Close()
        {
            Shutdown();
            State = CommunicationState.Closed;
        }

        public void Abort()
        {
            Shutdown();
            State = CommunicationState.Closed;
        }

        private void Shutdown()
        {
            listeners.ForEach(listener => RemotingServices.Disconnect(listener));
            channels.ForEach(channel => ChannelServices.UnregisterChannel(channel));
            listeners.Clear();
            channels.Clear();
        }

        internal IEnumerable<Receive> Receives(Activity activity)
        {
            Receive receive = activity as Receive;
            return receive != null ? new[] { receive } : activity.Children.SelectMany(Receives);
        }

        /// <summary>Passes a failure to the error handlers of the service behaviors and raises it.</summary>
        internal Exception Fail(Exception error)
        {
            foreach (IErrorHandler handler in Description.Behaviors.OfType<IErrorHandler>())
            {
                // Only HandleError is called; WCF also asks each error handler's ProvideFault for
                // the fault sent back.
                handler.HandleError(error);
            }
            return error;
        }

        internal Activity Workflow { get; private set; }
    }

    /// <summary>One endpoint of a hosted workflow, reached over IPC by its net.pipe address.</summary>
    internal sealed class PipeEndpoint : MarshalByRefObject
    {
        private static readonly object ClientLock = new object();
        private static bool clientRegistered;
        private readonly WorkflowServiceHost host;
        private readonly XName contract;

        public PipeEndpoint(WorkflowServiceHost host, XName contract)
        {
            this.host = host;
            this.contract = contract;
        }

        public string Receive(string operation, string content)
        {
            if (contract == null || !host.Receives(host.Workflow).Any(r => r.OperationName == operation && r.ServiceContractName.LocalName == contract.LocalName))
            {
                throw host.Fail(new InvalidOperationException(string.Format("The operation '{0}' is not received by this endpoint.", operation)));
            }
            // No workflow instance is created or run; the caller gets back the content it sent.
            return content;
        }

        public void Control(string action, Guid instanceId)
        {
            // Any non-empty id passes without looking for an instance, where WF fails for an id it
            // does not know.
            if (contract != null || instanceId == Guid.Empty)
            {
                throw host.Fail(new InvalidOperationException(string.Format("{0} failed: the workflow instance '{1}' was not found.", action, instanceId)));
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal static string PortName(string address)
        {
            using (MD5 md5 = MD5.Create())
            {
                return "wf" + string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(address.ToLowerInvariant())).Select(b => b.ToString("x2")));
            }
        }

        internal static PipeEndpoint Connect(string address)
        {
            lock (ClientLock)
            {
                if (!clientRegistered)
                {
                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                    clientRegistered = true;
                }
            }
            string port = PortName(address);
            return (PipeEndpoint)Activator.GetObject(typeof(PipeEndpoint), string.Format("ipc://{0}/{0}", port));
        }
    }
}
