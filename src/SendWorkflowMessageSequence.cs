/*
 * Both constructors first choose the target version: they look up the version recorded for the
 * instance's KeyId and format it into the address, or use the caller's version when there is none.
 * The messaging constructor only stores a builder in Implementation, so nothing is sent until the
 * activity runs. The control constructor acts at once, reports through ActionSuccess and
 * OutputMessage, and leaves Implementation unset.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Statements;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.Xml;

namespace WelreVia
{
    /// <summary>
    /// Talks to a hosted workflow version. The first constructor builds a Send (and a
    /// ReceiveReply into OutResult when a reply is awaited) for WorkflowInvoker; the second acts on
    /// one instance at once through the version's HostControl endpoint. In both, "{0}" in the
    /// address is the version the instance runs on, else the given version.
    /// </summary>
    public class SendWorkflowMessageSequence : Activity
    {
        public OutArgument<string> OutResult { get; set; }

        public bool ActionSuccess { get; private set; }

        public string OutputMessage { get; private set; }

        public SendWorkflowMessageSequence(string OperationName, string ContractName, string InputXml, string AddressFormat, bool WaitReply, string ConnectionString, string WorkflowName, string Version)
        {
            // KeyId stays null when InputXml is not well-formed or has no Variables/KeyId element.
            // Parse errors are swallowed, so the message still goes to the given version.
            string KeyId = null;
            try
            {
                XmlDocument InputDoc = new XmlDocument();
                InputDoc.LoadXml(InputXml);
                // The path matches a Variables/KeyId element at any depth, and the first match
                // wins.
                XmlNode KeyIdNode = InputDoc.SelectSingleNode("//Variables/KeyId");
                if (KeyIdNode != null)
                {
                    KeyId = KeyIdNode.InnerText;
                }
            }
            catch (Exception)
            {
            }
            Uri Address = new Uri(string.Format(AddressFormat, GetInstanceVersion(ConnectionString, WorkflowName, KeyId, Version)));
            // The lambda captures the constructor arguments; the workflow runtime calls it to
            // build the Send/ReceiveReply sequence.
            this.Implementation = () =>
            {
                Send SendRequest = new Send
                {
                    OperationName = OperationName,
                    ServiceContractName = ContractName,
                    Endpoint = new Endpoint { Binding = new NetNamedPipeBinding(), AddressUri = Address },
                    Content = SendContent.Create(new InArgument<string>(InputXml))
                };
                Sequence SendSequence = new Sequence();
                SendSequence.Activities.Add(SendRequest);
                // Without a reply the sequence is a one-way Send, and OutResult is never assigned.
                if (WaitReply)
                {
                    // ArgumentReference binds the reply to this activity's argument by name, so
                    // the string "OutResult" has to match the property name.
                    SendSequence.Activities.Add(new ReceiveReply
                    {
                        Request = SendRequest,
                        Content = ReceiveContent.Create(new OutArgument<string>(new ArgumentReference<string>("OutResult")))
                    });
                }
                return SendSequence;
            };
        }

        public SendWorkflowMessageSequence(string AddressFormat, string ConnectionString, string WorkflowName, string Version, Guid InstanceId, string KeyId, string InstanceAction, string Operator)
        {
            try
            {
                // Any failure from here on, including the version lookup or a bad address format,
                // lands in the catch with ActionSuccess false.
                string Address = string.Format(AddressFormat, GetInstanceVersion(ConnectionString, WorkflowName, KeyId, Version));
                WorkflowControlClient Client = new WorkflowControlClient(new WorkflowControlEndpoint(new NetNamedPipeBinding(), new EndpointAddress(Address)));
                // The action is matched without regard to case. A null action counts as empty and
                // falls through to default.
                switch ((InstanceAction ?? string.Empty).ToUpper())
                {
                    case "TERMINATE":
                        Client.Terminate(InstanceId, string.Format("Terminated by operator '{0}'", Operator));
                        this.OutputMessage = string.Format("Workflow '{0}' instance with KeyId '{1}' was terminated.", WorkflowName, KeyId);
                        break;
                    case "RESUME":
                        Client.Unsuspend(InstanceId);
                        this.OutputMessage = string.Format("Workflow '{0}' instance with KeyId '{1}' was resumed.", WorkflowName, KeyId);
                        break;
                    default:
                        this.OutputMessage = string.Format("The action '{0}' is not supported.", InstanceAction);
                        // Returning here skips the assignment below, so ActionSuccess keeps its
                        // default of false for an unsupported action.
                        return;
                }
                this.ActionSuccess = true;
            }
            catch (Exception ex)
            {
                this.ActionSuccess = false;
                this.OutputMessage = ex.Message;
            }
        }

        private static string GetInstanceVersion(string ConnectionString, string WorkflowName, string KeyId, string Version)
        {
            string InstanceVersion = null;
            // With no KeyId the database is not queried. An empty recorded version counts as no
            // record.
            if (!string.IsNullOrEmpty(KeyId))
            {
                InstanceVersion = BELMEVELWorkflowServiceManager.GetCurrentWorkflowHeaderVersion(ConnectionString, WorkflowName, KeyId);
            }
            return string.IsNullOrEmpty(InstanceVersion) ? Version : InstanceVersion;
        }
    }
}
