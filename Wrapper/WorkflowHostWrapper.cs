/*
 * Loads one workflow definition from XAML and serves it over named pipes with WCF's
 * WorkflowServiceHost. The constructor first registers the company settings and then loads the
 * activity tree; Open builds the host from that tree, so it depends on a successful load.
 * GetReceives walks the tree depth-first and supplies Open, GetOperations and GetParameters. The
 * constructor, Open, SetupValues and Close catch their exceptions into ExceptionThrown, while
 * GetOperations and GetParameters let exceptions propagate. Close, CheckFaulted and Dispose all
 * act on the same Host field.
 */
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.Xml.Linq;
using WelreVia;
using WelreVia.Helper;

namespace WelreViaWrapper
{
    /// <summary>
    /// Hosts one workflow version inside its own AppDomain. The manager reaches it through an
    /// ObjectHandle; errors are kept for GetExceptionThrown instead of crossing the domain.
    /// </summary>
    public class WorkflowHostWrapper : MarshalByRefObject, IDisposable
    {
        private readonly string BaseAddress;
        private readonly string ConnectionString;
        private readonly string WorkflowName;
        private readonly string Version;
        private readonly string Instance;
        private readonly string CompanyCode;
        private Activity Workflow;
        private WorkflowServiceHost Host;
        /// <summary>
        /// Holds only the latest caught error and is never cleared, so an error from an earlier
        /// step is still returned after later steps succeed.
        /// </summary>
        private Exception ExceptionThrown;

        public WorkflowHostWrapper(string WorkflowFile, string BaseAddress, string ConnectionString, string WorkflowName, string Version,
            string Instance, string CompanyCode, string PersistDelay, string CompanyInfoXml)
        {
            this.BaseAddress = BaseAddress;
            this.ConnectionString = ConnectionString;
            this.WorkflowName = WorkflowName;
            this.Version = Version;
            this.Instance = Instance;
            this.CompanyCode = CompanyCode;
            try
            {
                // SetupValues catches its own errors, so a bad settings string leaves
                // ExceptionThrown set while the workflow still loads. A load failure afterwards
                // replaces that error.
                SetupValues(CompanyInfoXml, Instance, CompanyCode);
                Workflow = ActivityXamlServices.Load(WorkflowFile);
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }
        }

        public Exception GetExceptionThrown()
        {
            return ExceptionThrown;
        }

        /// <summary>
        /// Opens the workflow at BaseAddress/Version/Contract and its control endpoint at
        /// BaseAddress/Version/HostControl; returns the contract name.
        /// </summary>
        public string Open()
        {
            try
            {
                // The contract comes from the first Receive in depth-first order. If there is no
                // Receive, First throws, and Open returns null with the error kept.
                XName Contract = GetReceives().First().ServiceContractName;
                string VersionAddress = BaseAddress + "/" + Version + "/";
                Host = new WorkflowServiceHost(Workflow, new Uri(VersionAddress));
                Host.AddServiceEndpoint(Contract, new NetNamedPipeBinding(), VersionAddress + Contract.LocalName);
                // WorkflowControlEndpoint accepts instance commands such as Terminate and
                // Unsuspend, the kind that SendWorkflowMessageSequence's control constructor
                // sends.
                Host.AddServiceEndpoint(new WorkflowControlEndpoint(new NetNamedPipeBinding(), new EndpointAddress(VersionAddress + "HostControl")));
                // The behavior is added before Open because WCF applies service behaviors when the
                // host opens.
                Host.Description.Behaviors.Add(new ErrorHandlerBehaviorAttribute(WorkflowName, Instance, CompanyCode));
                Host.Open();
                // Only the local name is returned; the contract's XML namespace is dropped.
                return Contract.LocalName;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
                return null;
            }
        }

        public List<string> GetOperations()
        {
            // Distinct is needed because one operation can appear in several Receive activities.
            // Names are listed in order of first appearance in the depth-first walk.
            return GetReceives().Select(Receive => Receive.OperationName).Distinct().ToList();
        }

        /// <summary>The parameters of the operation, or null when no Receive has that name.</summary>
        public List<string> GetParameters(string OperationName)
        {
            Receive Operation = GetReceives().FirstOrDefault(Receive => Receive.OperationName == OperationName);
            if (Operation == null)
            {
                return null;
            }
            // A Receive with message content instead of named parameters gives an empty list, so
            // null only ever means an unknown operation.
            ReceiveParametersContent Parameters = Operation.Content as ReceiveParametersContent;
            return Parameters == null ? new List<string>() : Parameters.Parameters.Keys.ToList();
        }

        /// <summary>
        /// Puts the company settings (in CompanyInfo.ToString form) into this AppDomain's
        /// HostHelper, so notifications raised here reach the company.
        /// </summary>
        public void SetupValues(string CompanyInfoXml, string Instance, string CompanyCode)
        {
            try
            {
                XElement Settings = XElement.Parse(CompanyInfoXml);
                // A missing element casts to null. For the string settings that stores null, but
                // int.Parse, bool.Parse and Enum.Parse throw on it. The catch then skips the
                // registration below.
                Func<string, string> Value = Name => (string)Settings.Element(Name);
                CompanyInfo Company = new CompanyInfo
                {
                    ConnectionString = ConnectionString,
                    NotificationLevel = (CompanyInfo.NotificationLevelType)int.Parse(Value("NotificationLevel")),
                    EmailAddresses = Value("EmailAddresses"),
                    SecurityEmailAddresses = Value("SecurityEmailAddresses"),
                    FromAddress = Value("FromAddress"),
                    SMTPPort = Value("SMTPPort"),
                    SMTPHost = Value("SMTPHost"),
                    Username = Value("Username"),
                    Password = Value("Password"),
                    SSLEnabled = bool.Parse(Value("SSLEnabled")),
                    ExchangeVersion = Value("ExchangeVersion"),
                    ExchangeAddress = Value("ExchangeAddress"),
                    ExchangeDomain = Value("ExchangeDomain"),
                    ExchangeUsername = Value("ExchangeUsername"),
                    ExchangePassword = Value("ExchangePassword"),
                    ExchangeValidateCertificate = bool.Parse(Value("ExchangeValidateCertificate")),
                    NotifyBELMEVELUsers = Value("NotifyBELMEVELUsers"),
                    EmailMethod = (CompanyInfo.EmailMethodType)Enum.Parse(typeof(CompanyInfo.EmailMethodType), Value("EmailMethod"))
                };
                // The instance entry is created on first use. A later call for the same instance
                // and company overwrites that company's settings instead of adding a second entry.
                if (!HostHelper.BELMEVELInstances.ContainsKey(Instance))
                {
                    HostHelper.BELMEVELInstances.Add(Instance, new Dictionary<string, CompanyInfo>());
                }
                HostHelper.BELMEVELInstances[Instance][CompanyCode] = Company;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }
        }

        public void Close()
        {
            try
            {
                // Close before Open, or after a failed Open, does nothing.
                if (Host != null)
                {
                    Host.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }
        }

        /// <summary>A faulted host is aborted and its fault kept.</summary>
        public void CheckFaulted()
        {
            // A fault is noticed only when a caller polls this method. After Abort, Host stays set
            // but is no longer usable.
            if (Host != null && Host.State == CommunicationState.Faulted)
            {
                ExceptionThrown = new CommunicationException(string.Format("The host of Workflow '{0}' Version '{1}' is faulted.", WorkflowName, Version));
                Host.Abort();
            }
        }

        public void Dispose()
        {
            // Every state other than Closed, Opened included, is aborted rather than closed, so
            // pending calls are dropped at once.
            if (Host != null && Host.State != CommunicationState.Closed)
            {
                Host.Abort();
            }
            Host = null;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so the proxy held in the other AppDomain stays valid
            // however long it is idle.
            return null;
        }

        private IEnumerable<Receive> GetReceives()
        {
            // Uses an explicit stack instead of recursion. Children are pushed in reverse so they
            // pop in declared order, which gives a pre-order walk. The iterator is lazy, so
            // First() stops the walk at the first Receive.
            Stack<Activity> Pending = new Stack<Activity>(new[] { Workflow });
            while (Pending.Count > 0)
            {
                Activity Current = Pending.Pop();
                if (Current is Receive)
                {
                    yield return (Receive)Current;
                }
                foreach (Activity Child in WorkflowInspectionServices.GetActivities(Current).Reverse())
                {
                    Pending.Push(Child);
                }
            }
        }
    }
}
