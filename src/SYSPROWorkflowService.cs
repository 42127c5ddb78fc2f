/*
 * Exposes workflow management operations through two service contracts: a typed one that returns
 * BELMEVELOutput objects and a REST one that returns streams. Most calls are handed to a
 * BELMEVELWorkflowServiceManager that is built once per service instance. Each typed method logs
 * its arguments through HostHelper and usually upper-cases Instance before delegating. It catches
 * every exception and answers with HostHelper.GetExceptionOutput or, for stream methods, the
 * exception text. The explicit REST members call the typed methods and serialise their results
 * through GetStream with a fixed level per operation. Each instance hooks process-wide exception
 * events in its constructor and unhooks them in Dispose, so these two must stay paired.
 */
using System;
using System.ServiceModel;
using System.IO;
using System.Linq;
using BELMEVELInstanceLibrary;
using WelreVia.Helper;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Configuration;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;

namespace WelreVia
{
    /// <summary>
    /// PerCall gives every incoming call a fresh instance, so the manager field and the event
    /// subscriptions belong to a single call. Because of that, the Multiple concurrency setting
    /// never lets two calls share one instance's fields. AddressFilterMode.Any lets messages
    /// through whatever endpoint address they carry.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,
                            ConcurrencyMode = ConcurrencyMode.Multiple,
                            AddressFilterMode = AddressFilterMode.Any)]
    public class SYSPROWorkflowService : ISYSPROWorkflowService, ISYSPROWorkflowServiceRest, IDisposable
    {
        /// <summary>
        /// Set only by the constructor. It stays null if that constructor failed, and then every
        /// delegating method throws NullReferenceException inside its own try and returns an error
        /// output instead.
        /// </summary>
        BELMEVELWorkflowServiceManager WorkflowServiceManager;

        /// <summary>
        /// The manager is created before the handlers are attached, so a failing manager leaves no
        /// subscriptions behind. Removing them in Dispose is still harmless, because removing a
        /// delegate that was never added does nothing.
        /// </summary>
        public SYSPROWorkflowService()
        {
            try
            {
                WorkflowServiceManager = new BELMEVELWorkflowServiceManager();

                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Each instance adds its own handler to the process-wide event. Under PerCall that
                // is one more subscription per request, and only Dispose takes it off again.
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // This event fires only for exceptions escaping a Windows Forms message loop
                // thread. It is attached alongside the AppDomain handler so both paths get logged.
                System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            }
            catch (Exception ex)
            {
                // Construction errors go to the event log only, because no output object exists
                // yet to carry them back to a caller.
                HostHelper.WriteEventLogMessage(string.Format("SYSPROWorkflowService Constructor - '{0}'", ex.Message), EventLogEntryType.Error);
            }
        }

        #region Exceptions

        /// <summary>
        /// Writes the full exception text, stack included, to the service log, but only the message
        /// to the event log. Both entries are tagged with the managed thread id of the thread
        /// raising the event.
        /// </summary>
        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                Exception ex = e.Exception;
                HostHelper.LogMessage("SYSPRO Workflow Service - Application_ThreadException - Thread(" + System.Threading.Thread.CurrentThread.ManagedThreadId + ") - " + ex.ToString());
                HostHelper.WriteEventLogMessage("SYSPRO Workflow Service - Application_ThreadException - Thread(" + System.Threading.Thread.CurrentThread.ManagedThreadId + ") - " + ex.Message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ExceptionObject is cast to Exception; a thrown non-Exception object would raise
        /// InvalidCastException, which the catch below rethrows.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var ex = (Exception)e.ExceptionObject;
                // The AppDomain friendly name is added so entries from different hosting domains
                // can be told apart; as in the thread handler, the log gets ToString and the event
                // log gets only Message.
                HostHelper.LogMessage("SYSPRO Workflow Service - CurrentDomain_UnhandledException - " + AppDomain.CurrentDomain.FriendlyName + " - " + ex.ToString());
                HostHelper.WriteEventLogMessage("SYSPRO Workflow Service - CurrentDomain_UnhandledException - " + AppDomain.CurrentDomain.FriendlyName + " - " + ex.Message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion Exceptions

        #region Methods

        /// <summary>
        /// Starts a workflow definition for one instance, company and version. Failures are written
        /// to the event log together with Instance and CompanyCode, then returned as an error
        /// output rather than thrown.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput CreateNewWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode, string WorkflowType)
        {
            try
            {
                HostHelper.LogMessage(string.Format("CreateNewWorkflow - Instance: {0}; WorkflowName: {1}; Version: {2}; CompanyCode: {3}; WorkflowType: {4};", Instance, WorkflowName, Version, CompanyCode, WorkflowType));
                // Upper-casing means the manager always receives upper-case instance names, for
                // example "abc" arrives as "ABC". A null Instance throws here and is caught below.
                return WorkflowServiceManager.CreateNewWorkflow(Instance.ToUpper(), WorkflowName, Version, CompanyCode, WorkflowType);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("CreateNewWorkflow for Workflow '{0}' - '{1}'", WorkflowName, ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Acts on every workflow of one instance, so it takes no company code; the failure entry
        /// is tagged with Instance alone.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput StartAllWorkflows(string Instance)
        {
            try
            {
                HostHelper.LogMessage(string.Format("StartAllWorkflows - Instance: {0}", Instance));
                return WorkflowServiceManager.StartAllWorkflows(Instance.ToUpper());
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("StartAllWorkflows - '{0}'", ex.Message), EventLogEntryType.Error, Instance);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Unlike CreateNewWorkflow, failures here are not written to the event log; they are only
        /// returned to the caller.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetAllWorkflows(string Instance, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetAllWorkflows - Instance: {0}; CompanyCode: {1};", Instance, CompanyCode));

                // The list subtype is returned through the base return type; the REST wrapper
                // relies on GetStream recognising the subtype to serialise the list.
                BELMEVELHostLibrary.BELMEVELListOutput output = new BELMEVELHostLibrary.BELMEVELListOutput();
                output.ListOutput = WorkflowServiceManager.GetAllWorkflows(Instance.ToUpper(), CompanyCode);
                return output;
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Failure entries carry Instance and CompanyCode so the event log shows which company's
        /// workflows were affected.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput RemoveAllWorkflows(string Instance, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("RemoveAllWorkflows - Instance: {0}; CompanyCode: {1};", Instance, CompanyCode));
                return WorkflowServiceManager.RemoveAllWorkflows(Instance.ToUpper(), CompanyCode);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("RemoveAllWorkflows - '{0}'", ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Errors are returned without any logging beyond the argument line written first.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowOperations - Instance: {0}; WorkflowName: {1}; CompanyCode: {2};", Instance, WorkflowName, CompanyCode));
                return WorkflowServiceManager.GetWorkflowOperations(Instance.ToUpper(), WorkflowName, CompanyCode);
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Converts the text WaitReply flag to a bool and fills in a default contract name before
        /// handing the message and its InputXml to the manager.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply)
        {
            try
            {
                // The whole InputXml is written to the log, so log size grows with message size.
                HostHelper.LogMessage(string.Format("SendMessage - Instance: {0}; WorkflowName: {1}; ContractName: {2}; CompanyCode: {3}; OperationName: {4}; WaitReply: {5}; InputXml: {6}", Instance, WorkflowName, ContractName, CompanyCode, OperationName, WaitReply, InputXml));

                // Parsing trace: "true" or "TRUE" give true; "yes", "1", null or empty all leave
                // false, because bool.TryParse accepts only true/false text in any case.
                bool waitreply = false;
                if (!string.IsNullOrEmpty(WaitReply))
                {
                    if (!bool.TryParse(WaitReply, out waitreply))
                    {
                        waitreply = false;
                    }
                }
                // Only null is replaced; an empty ContractName passes through unchanged to the
                // manager.
                if (ContractName == null)
                {
                    ContractName = "#USEDEFAULT";
                }
                return WorkflowServiceManager.SendMessage(Instance.ToUpper(), WorkflowName, OperationName, InputXml, CompanyCode, ContractName, waitreply);
            }
            catch (Exception ex)
            {
                // Errors here go to the service log only, not to the event log, and come back as
                // an error output.
                HostHelper.LogMessage(string.Format("SendMessage to Workflow '{0}' for Operation '{1}' - ", WorkflowName, OperationName) + ex.Message);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        public BELMEVELHostLibrary.BELMEVELOutput LoadAllCompanyDetails(string Instance, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("LoadAllCompanyDetails - Instance: {0}; CompanyCode: {1};", Instance, CompanyCode));
                return WorkflowServiceManager.LoadAllCompanyDetails(Instance.ToUpper(), CompanyCode);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("LoadAllCompanyDetails - '{0}'", ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Checks a path and optionally creates it, reporting the result as text in Message rather
        /// than through IsError.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput ValidateDirectoryExists(string FullDirectoryPath, bool CreateFolder)
        {
            try
            {
                HostHelper.LogMessage(string.Format("ValidateDirectoryExists - FullDirectoryPath: {0}; CreateFolder: {1};", FullDirectoryPath, CreateFolder));

                BELMEVELHostLibrary.BELMEVELOutput output = new BELMEVELHostLibrary.BELMEVELOutput();

                // Captured before any creation so the message below can tell "was created" apart
                // from "already there".
                bool DirectoryExisted = Directory.Exists(FullDirectoryPath);
                if (!DirectoryExisted)
                {
                    if (CreateFolder)
                    {
                        Directory.CreateDirectory(FullDirectoryPath);
                    }
                }

                // Trace: missing folder with CreateFolder true gives the "has been created" text;
                // an existing folder gives "True"; a missing folder with CreateFolder false gives
                // "False".
                if (CreateFolder && !DirectoryExisted)
                {
                    output.Message = string.Format("Directory '{0}' has been created.", FullDirectoryPath);
                }
                else
                {
                    // Checks the disk again instead of reusing DirectoryExisted, so the text
                    // reflects the state after any attempted creation.
                    output.Message = Directory.Exists(FullDirectoryPath).ToString();
                }

                return output;
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("ValidateDirectoryExists - '{0}'", ex.Message), EventLogEntryType.Error);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Takes no arguments, so there is no Instance to upper-case; errors are returned without
        /// logging.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetAvailableInstances()
        {
            try
            {
                HostHelper.LogMessage("GetAvailableInstances");
                return WorkflowServiceManager.GetAvailableInstances();
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Sends a fixed test notification through HostHelper.SendEmail using the supplied
        /// connection details and reports success or the failure text. MessageType is accepted but
        /// not passed on.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput SendTemplatedEmail(string ToAddresses, string FromAddress, string SmtpHost, string SmtpPort, string Instance, string MessageType, string CompanyCode, string Username, string Password, string SSLEnabled)
        {
            try
            {
                HostHelper.LogMessage("SendTemplatedEmail");

                bool isSSLEnabled = false;
                // bool.TryParse sets the out value to false on failure, so null, empty or any text
                // other than true/false all disable the flag.
                bool.TryParse(SSLEnabled, out isSSLEnabled);

                // Argument order follows HostHelper.SendEmail, not this method's parameters; for
                // example CompanyCode comes before Instance here, so check both signatures when
                // either changes.
                HostHelper.SendEmail("This is a SYSPRO Workflow Service Notification Test Email.", EventLogEntryType.Information, ToAddresses, FromAddress, SmtpHost, SmtpPort, CompanyCode, Instance, Username, Password, isSSLEnabled, false, true);

                // Reaching this line means SendEmail returned without throwing, which is the only
                // success condition checked.
                return new BELMEVELHostLibrary.BELMEVELOutput { Message = "Test Notification Email sent successfully.", IsError = false };
            }
            catch (Exception ex)
            {
                // Chooses which message to return: with an inner exception and any outer message
                // other than exactly "FAILURE SENDING MAIL" (compared after upper-casing), the
                // inner message is returned. In every other case, including that exact message,
                // the outer one is returned.
                if (ex.InnerException != null)
                {
                    if (ex.Message.ToUpper() != "FAILURE SENDING MAIL")
                    {
                        return HostHelper.GetExceptionOutput(ex.InnerException.Message);
                    }
                }
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Same test-notification flow as SendTemplatedEmail but through
        /// HostHelper.SendEmailExchange, with its own set of server and credential fields.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput SendTemplatedEmailExchange(string ToAddresses, string FromAddress, string ExchangeAddress, string ExchangeDomain, string Instance, string CompanyCode, string ExchangeUsername, string ExchangePassword, string ExchangeVersion, string ExchangeValidateCertificate)
        {
            try
            {
                // Only the certificate flag is logged, not the addresses or credentials.
                HostHelper.LogMessage("SendTemplatedEmailExchange: " + ExchangeValidateCertificate);

                bool isSSLEnabled = false;
                // The certificate flag text is parsed into isSSLEnabled and passed on in that
                // argument position; null or empty text leaves it false.
                if (!string.IsNullOrEmpty(ExchangeValidateCertificate))
                {
                    bool.TryParse(ExchangeValidateCertificate, out isSSLEnabled);
                }

                HostHelper.SendEmailExchange("This is a SYSPRO Workflow Service Notification Test Email.", EventLogEntryType.Information, ToAddresses, FromAddress, ExchangeAddress, ExchangeDomain, ExchangeVersion, CompanyCode, Instance, ExchangeUsername, ExchangePassword, isSSLEnabled, true);

                return new BELMEVELHostLibrary.BELMEVELOutput { Message = "Test Notification Email sent successfully.", IsError = false };
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Returns the parameter description for one operation of one workflow.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowOperationParameters - Instance: {0}; WorkflowName: {1}; OperationName: {2}; CompanyCode: {3};", Instance, WorkflowName, OperationName, CompanyCode));
                return WorkflowServiceManager.GetWorkflowOperationParameters(Instance.ToUpper(), WorkflowName, OperationName, CompanyCode);
            }
            catch (Exception ex)
            {
                // Joins outer and inner messages, so an outer "A" with inner "B" comes back as "A
                // - B"; without an inner exception only "A" is returned.
                var exceptionmessage = ex.Message;
                if (ex.InnerException != null)
                {
                    exceptionmessage = exceptionmessage + " - " + ex.InnerException.Message;
                }
                return HostHelper.GetExceptionOutput(exceptionmessage);
            }
        }

        /// <summary>
        /// Stops one version of one workflow; failures are logged with workflow name and version
        /// before being returned.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput StopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("StopWorkflow - Instance: {0}; WorkflowName: {1}; Version: {2}; CompanyCode: {3};", Instance, WorkflowName, Version, CompanyCode));
                return WorkflowServiceManager.StopWorkflow(Instance.ToUpper(), WorkflowName, Version, CompanyCode);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("StopWorkflow for Workflow '{0}' Version '{1}' - '{2}'", WorkflowName, Version, ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Same shape as StopWorkflow but calls the manager's forced stop; error handling is
        /// identical.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput ForceStopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("ForceStopWorkflow - Instance: {0}; WorkflowName: {1}; Version: {2}; CompanyCode: {3};", Instance, WorkflowName, Version, CompanyCode));
                return WorkflowServiceManager.ForceStopWorkflow(Instance.ToUpper(), WorkflowName, Version, CompanyCode);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("ForceStopWorkflow for Workflow '{0}' Version '{1}' - '{2}'", WorkflowName, Version, ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Instance-wide counterpart of StopWorkflow, mirroring StartAllWorkflows, so the event log
        /// entry carries only Instance.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput StopAllWorkflows(string Instance)
        {
            try
            {
                HostHelper.LogMessage(string.Format("StopAllWorkflows - Instance: {0}", Instance));
                return WorkflowServiceManager.StopAllWorkflows(Instance.ToUpper());
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("StopAllWorkflows - '{0}'", ex.Message), EventLogEntryType.Error, Instance);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Returns the string result of GetCurrentWorkflowState as Message. The Simple and Xml out
        /// values are discarded here and used by the stream methods below.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetCurrentState - Instance: {0}; WorkflowName: {1}; KeyId: {2}; CompanyCode: {3};", Instance, WorkflowName, KeyId, CompanyCode));
                // Initialised only because out arguments need variables; the manager overwrites
                // them.
                string Simple = string.Empty;
                string Xml = string.Empty;

                return new BELMEVELHostLibrary.BELMEVELOutput
                {
                    IsError = false,
                    Message = WorkflowServiceManager.GetCurrentWorkflowState(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId, out Simple, out Xml)
                };
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Streams the Simple out value of the same state lookup. A failure streams the exception
        /// message instead, so callers see no separate error marker.
        /// </summary>
        public Stream CurrentActivity(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("CurrentActivity - Instance: {0}; WorkflowName: {1}; KeyId: {2}; CompanyCode: {3};", Instance, WorkflowName, KeyId, CompanyCode));
                string Simple = string.Empty;
                string Xml = string.Empty;
                WorkflowServiceManager.GetCurrentWorkflowState(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId, out Simple, out Xml);
                return GetStream(Simple);
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        /// <summary>
        /// Second entry point that behaves exactly like CurrentActivity, with the same arguments
        /// and result.
        /// </summary>
        public Stream CurrentActivityParams(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            return CurrentActivity(Instance, WorkflowName, KeyId, CompanyCode);
        }

        /// <summary>
        /// Same lookup as CurrentActivity but streams the Xml out value instead of Simple.
        /// </summary>
        public Stream CurrentActivityStatus(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("CurrentActivityStatus - Instance: {0}; WorkflowName: {1}; KeyId: {2}; CompanyCode: {3};", Instance, WorkflowName, KeyId, CompanyCode));
                string Simple = string.Empty;
                string Xml = string.Empty;
                WorkflowServiceManager.GetCurrentWorkflowState(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId, out Simple, out Xml);
                return GetStream(Xml);
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        /// <summary>
        /// Second entry point that behaves exactly like CurrentActivityStatus.
        /// </summary>
        public Stream CurrentActivityStatusParams(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            return CurrentActivityStatus(Instance, WorkflowName, KeyId, CompanyCode);
        }

        /// <summary>
        /// Resumes one workflow instance identified by KeyId with the given action and operator.
        /// Errors go to the service log, not the event log.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput ResumeWorkflow(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator)
        {
            try
            {
                HostHelper.LogMessage(string.Format("ResumeWorkflow - Instance: {0}; WorkflowName: {1}; CompanyCode: {2}; KeyId: {3}; InstanceAction: {4}; Operator: {5}", Instance, WorkflowName, CompanyCode, KeyId, InstanceAction, Operator));

                // Argument order differs from this method's parameters: CompanyCode comes before
                // WorkflowName in the manager call.
                return WorkflowServiceManager.Resume(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId, InstanceAction, Operator);
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage(string.Format("Resume for Workflow '{0}' with KeyId '{1}' - '{2}'", WorkflowName, KeyId, ex.Message));
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Gets the version of the current SYSPRO Workflow Service
        /// </summary>
        /// <returns></returns>
        public BELMEVELHostLibrary.BELMEVELOutput GetVersion()
        {
            try
            {
                HostHelper.LogMessage("GetVersion");
                // Reads the executing assembly's version, a four-part dotted string, so the value
                // changes only when the assembly version changes.
                return new BELMEVELHostLibrary.BELMEVELOutput { IsError = false, Message = Assembly.GetExecutingAssembly().GetName().Version.ToString() };
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Lists workflow instances filtered by name and status, wrapped in a list output like
        /// GetAllWorkflows.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetWorkflowInstances(string Instance, string CompanyCode, string WorkflowName, string CurrentStatus)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowInstances - Instance: {0}; CompanyCode: {1}; WorkflowName: {2}; CurrentStatus: {3};", Instance, CompanyCode, WorkflowName, CurrentStatus));
                BELMEVELHostLibrary.BELMEVELListOutput output = new BELMEVELHostLibrary.BELMEVELListOutput();
                output.ListOutput = WorkflowServiceManager.GetWorkflowInstances(Instance.ToUpper(), CompanyCode, WorkflowName, CurrentStatus);
                return output;
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage(string.Format("GetWorkflowInstances - '{0}'", ex.Message));
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Builds one XML document of all workflows with their descriptions, versions, transactions
        /// and operations, making one extra manager call per workflow.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetWorkflowsOperations(string Instance, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowsOperations - Instance: {0}; CompanyCode: {1};", Instance, CompanyCode));

                var output = new BELMEVELHostLibrary.BELMEVELOutput();

                var doc = new System.Text.StringBuilder();
                // These three lists are filled by the out parameters of
                // GetAllWorkflowsWithDescriptions and read by the same index as the workflow
                // names.
                List<string> DescriptionList = null;
                List<string> VersionList = null;
                List<string> TransactionList = null;
                doc.Append("<Workflows>");
                int i = 0;
                // The foreach expression is evaluated once before the first iteration, so the out
                // lists are assigned before the loop body indexes them. The counter i keeps the
                // names and the three lists aligned, which needs each list to be at least as long
                // as the name sequence.
                foreach (string workflowname in WorkflowServiceManager.GetAllWorkflowsWithDescriptions(Instance.ToUpper(), CompanyCode, out DescriptionList, out VersionList, out TransactionList))
                {
                    // Name, description and version go through SecurityElement.Escape so that
                    // quotes, ampersands and angle brackets stay valid inside attributes; the
                    // transactions value is inserted as it comes.
                    doc.Append(string.Format("<Workflow WorkflowName=\"{0}\" Description=\"{1}\" Version=\"{2}\" Transactions=\"{3}\">", SecurityElement.Escape(workflowname), SecurityElement.Escape(DescriptionList[i]), SecurityElement.Escape(VersionList[i]), TransactionList[i]));
                    // Operations are looked up for the specific version listed for this workflow,
                    // not the latest one.
                    var operations = WorkflowServiceManager.GetWorkflowVersionOperations(Instance.ToUpper(), workflowname, VersionList[i], CompanyCode);
                    // A list result becomes one Operation element per entry. A plain result with
                    // IsError set becomes a single Error element, and a plain non-error result
                    // adds nothing, leaving an empty Workflow element.
                    if (operations is BELMEVELHostLibrary.BELMEVELListOutput)
                    {
                        foreach (string operation in ((BELMEVELHostLibrary.BELMEVELListOutput)operations).ListOutput)
                        {
                            doc.Append(string.Format("<Operation>{0}</Operation>", SecurityElement.Escape(operation)));
                        }
                    }
                    else
                    {
                        if (operations.IsError)
                        {
                            doc.Append(string.Format("<Error>{0}</Error>", SecurityElement.Escape(operations.Message)));
                        }
                    }

                    doc.Append("</Workflow>");
                    i++;
                }
                // Example result: one workflow W, version 1, with operation Start gives Workflows
                // > Workflow(WorkflowName="W" ... Version="1") > Operation "Start".
                doc.Append("</Workflows>");

                output.IsError = false;
                output.Message = doc.ToString();

                return output;
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Gets the base address of the service for REST callers
        /// </summary>
        /// <returns></returns>
        public BELMEVELHostLibrary.BELMEVELOutput GetRestBaseAddress()
        {
            try
            {
                HostHelper.LogMessage("GetRestBaseAddress");

                BELMEVELHostLibrary.BELMEVELOutput output = new BELMEVELHostLibrary.BELMEVELOutput();
                // Built from two app settings; a missing servicebaseaddress with a port set throws
                // on Insert below and comes back as an error output.
                var ServiceBaseAddress = ConfigurationManager.AppSettings["servicebaseaddress"];

                var ServiceRestPort = ConfigurationManager.AppSettings["servicerestport"];
                var BaseAddress = "http://" + ServiceBaseAddress;

                if (!string.IsNullOrEmpty(ServiceRestPort))
                {
                    // The port is inserted before the first slash. A base of a/b with port 90
                    // becomes a:90/b after the http scheme. A base with no slash makes IndexOf
                    // return -1, and Insert then throws ArgumentOutOfRangeException.
                    BaseAddress = "http://" + ServiceBaseAddress.Insert(ServiceBaseAddress.IndexOf("/"), string.Format(":{0}", ServiceRestPort));
                }

                // Ensures exactly one slash before the Rest/ suffix whether or not the configured
                // base ends with one.
                if (BaseAddress.EndsWith("/"))
                {
                    output.Message = BaseAddress + "Rest/";
                }
                else
                {
                    output.Message = BaseAddress + "/Rest/";
                }

                output.IsError = false;
                return output;
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Gets the SYSPRO Connection Settings.
        /// </summary>
        /// <returns></returns>
        public BELMEVELHostLibrary.BELMEVELOutput GetBELMEVELConnectionSettings()
        {
            try
            {
                HostHelper.LogMessage("GetSYSPROConnectionSettings");
                // Returns the five connection app settings as child elements of
                // ConnectionSettings.
                BELMEVELHostLibrary.BELMEVELOutput output = new BELMEVELHostLibrary.BELMEVELOutput();
                var responseBuilder = new System.Text.StringBuilder();
                responseBuilder.Append("<ConnectionSettings>");
                // string.Format renders a missing key's null as empty, so absent settings show up
                // as empty elements rather than errors; values are inserted as stored.
                responseBuilder.Append(string.Format("<{0}>{1}</{0}>", "impact", ConfigurationManager.AppSettings["impact"]));
                responseBuilder.Append(string.Format("<{0}>{1}</{0}>", "impwrk", ConfigurationManager.AppSettings["impwrk"]));
                responseBuilder.Append(string.Format("<{0}>{1}</{0}>", "port", ConfigurationManager.AppSettings["port"]));
                responseBuilder.Append(string.Format("<{0}>{1}</{0}>", "ip", ConfigurationManager.AppSettings["ip"]));
                responseBuilder.Append(string.Format("<{0}>{1}</{0}>", "host", ConfigurationManager.AppSettings["host"]));
                responseBuilder.Append("</ConnectionSettings>");
                output.IsError = false;
                output.Message = responseBuilder.ToString();
                return output;
            }
            catch (Exception ex)
            {
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Streams one variable's value. On failure it logs and streams an empty body, so an empty
        /// response can mean either an empty value or an error.
        /// </summary>
        public Stream GetWorkflowVariable(string Instance, string WorkflowName, string KeyId, string VariableName, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowVariable - Instance: {0}; WorkflowName: {1}; CompanyCode: {2}; KeyId: {3}; VariableName: {4};", Instance, WorkflowName, CompanyCode, KeyId, VariableName));
                return GetStream(WorkflowServiceManager.GetWorkflowVariable(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId, VariableName));
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage("GetWorkflowVariable - ERROR: " + ex.Message);
                return GetStream(string.Empty);
            }
        }

        /// <summary>
        /// Second entry point that forwards to GetWorkflowVariable, which already catches its own
        /// errors.
        /// </summary>
        public Stream GetWorkflowVariableParams(string Instance, string WorkflowName, string KeyId, string VariableName, string CompanyCode)
        {
            try
            {
                return GetWorkflowVariable(Instance, WorkflowName, KeyId, VariableName, CompanyCode);
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage("GetWorkflowVariableParams - ERROR: " + ex.Message);
                return GetStream(string.Empty);
            }
        }

        /// <summary>
        /// Forces garbage collection on demand and reports completion in Message.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput CallGC()
        {
            try
            {
                HostHelper.LogMessage("CallGC");
                var output = new BELMEVELHostLibrary.BELMEVELOutput();

                // Collect then wait twice so that objects kept alive only until their finalizers
                // ran are collected on the second pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // A final forced collection of every generation after the finalizer passes.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                // Releases runtime callable wrappers for COM objects no longer in use in the
                // current context.
                Marshal.CleanupUnusedObjectsInCurrentContext();

                output.Message = "Garbage collection successfull";
                return output;
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("CallGC - '{0}'", ex.Message), EventLogEntryType.Error);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Streams the manager's tracking XML for one instance; errors stream the message text.
        /// </summary>
        public Stream GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowTrackingXml - Instance: {0}; WorkflowName: {1}; CompanyCode: {2}; KeyId: {3};", Instance, WorkflowName, CompanyCode, KeyId));
                return GetStream(WorkflowServiceManager.GetWorkflowTrackingXml(Instance.ToUpper(), WorkflowName, KeyId, CompanyCode));
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        /// <summary>
        /// Instance is passed unchanged here, unlike the other manager calls that upper-case it.
        /// </summary>
        public Stream CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, string Secured)
        {
            try
            {
                HostHelper.LogMessage(string.Format("CanCallOperation - Instance: {0}; WorkflowName: {1}; OperationName: {2}; CompanyCode: {3}; Operator: {4}; RoleId: {5}; ENetGuid: {6}", Instance, WorkflowName, OperationName, CompanyCode, Operator, RoleId, ENetGuid));
                // The manager's string result is streamed directly, with no BELMEVELOutput
                // wrapper.
                return GetStream(WorkflowServiceManager.CanCallOperation(Instance, WorkflowName, OperationName, CompanyCode, ENetGuid, Operator, RoleId, Secured));
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        /// <summary>
        /// Lists instances sitting in the given activity with the given status, wrapped as a list
        /// output.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowInstanceInCurrentActivity - Instance: {0}; CompanyCode: {1}; WorkflowName: {2}; CurrentActivity: {3}; Status: {4};", Instance, CompanyCode, WorkflowName, CurrentActivity, Status));
                BELMEVELHostLibrary.BELMEVELListOutput output = new BELMEVELHostLibrary.BELMEVELListOutput();
                output.ListOutput = WorkflowServiceManager.GetWorkflowInstanceInCurrentActivity(Instance.ToUpper(), CompanyCode, WorkflowName, CurrentActivity, Status);
                return output;
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage(string.Format("GetWorkflowInstanceInCurrentActivity - '{0}'", ex.Message));
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Returns the latest tracked variables of one instance as XML elements named after each
        /// variable key.
        /// </summary>
        public BELMEVELHostLibrary.BELMEVELOutput GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetLatestTrackingDetailVariables - Instance: {0}; WorkflowName: {1}; CompanyCode: {2}; KeyId: {3};", Instance, WorkflowName, CompanyCode, KeyId));
                var responseBuilder = new System.Text.StringBuilder();
                // WorkflowName goes into a single-quoted attribute as given.
                responseBuilder.AppendFormat("<Variables WorkflowName='{0}' >", WorkflowName);
                foreach (var variable in WorkflowServiceManager.GetLatestTrackingDetailVariables(Instance.ToUpper(), CompanyCode, WorkflowName, KeyId))
                {
                    // Each value sits in a CDATA section, so markup in values is kept as text; a
                    // variable Amount with value 10 gives an Amount element holding CDATA 10. Keys
                    // become element names directly.
                    responseBuilder.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", variable.Key, variable.Value);
                }
                responseBuilder.Append("</Variables>");
                return new BELMEVELHostLibrary.BELMEVELOutput { IsError = false, Message = responseBuilder.ToString() };
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage(string.Format("GetLatestTrackingDetailVariables - '{0}'", ex.Message));
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Passes Filter and VariablesIncluded through as raw strings and streams the manager's XML
        /// result or the exception text.
        /// </summary>
        public Stream GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded)
        {
            try
            {
                HostHelper.LogMessage(string.Format("GetWorkflowInstancesXml - Instance: {0}; WorkflowName: {1}; CompanyCode: {2}; QueryString: {3}; VariablesIncluded: {4}", Instance, WorkflowName, CompanyCode, Filter, VariablesIncluded));
                return GetStream(WorkflowServiceManager.QueryWorkflowInstances(Instance.ToUpper(), WorkflowName, CompanyCode, Filter, VariablesIncluded));
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Encodes the text as UTF-8 bytes without a byte order mark, since GetBytes never adds
        /// one. It wraps them in a MemoryStream positioned at zero and logs the full text first. A
        /// null input makes GetBytes throw ArgumentNullException, which is rethrown to the caller.
        /// </summary>
        private Stream GetStream(string InputString)
        {
            try
            {
                HostHelper.LogMessage("GetStream - " + InputString);
                System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");
                byte[] buffer = encoding.GetBytes(InputString);
                MemoryStream stream = new MemoryStream(buffer);
                return stream;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Serialises a typed result for the REST contract by forwarding RestAddressLevel unchanged
        /// to ToStream.
        /// </summary>
        private Stream GetStream(BELMEVELHostLibrary.BELMEVELOutput InputObject, int RestAddressLevel)
        {
            try
            {
                HostHelper.LogMessage("GetStream - " + InputObject.Message);
                // The cast makes the call bind to BELMEVELListOutput.ToStream; without it the base
                // ToStream would be chosen at compile time unless that method is virtual.
                if (InputObject is BELMEVELHostLibrary.BELMEVELListOutput)
                {
                    return ((BELMEVELHostLibrary.BELMEVELListOutput)InputObject).ToStream(RestAddressLevel);
                }
                else
                {
                    return InputObject.ToStream(RestAddressLevel);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion Private Methods

        #region REST Service

        /// <summary>
        /// Each REST member calls its typed counterpart and passes a fixed level to GetStream. Keep
        /// that number unchanged when editing a route, because ToStream receives it as given.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.CreateNewWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode, string WorkflowType)
        {
            return GetStream(this.CreateNewWorkflow(Instance, WorkflowName, Version, CompanyCode, WorkflowType), 2);
        }

        Stream ISYSPROWorkflowServiceRest.StartAllWorkflows(string Instance)
        {
            return GetStream(this.StartAllWorkflows(Instance), 1);
        }

        Stream ISYSPROWorkflowServiceRest.GetAllWorkflows(string Instance, string CompanyCode)
        {
            return GetStream(this.GetAllWorkflows(Instance, CompanyCode), 2);
        }

        Stream ISYSPROWorkflowServiceRest.GetWorkflowsOperations(string Instance, string CompanyCode)
        {
            return GetStream(this.GetWorkflowsOperations(Instance, CompanyCode), 2);
        }

        Stream ISYSPROWorkflowServiceRest.RemoveAllWorkflows(string Instance, string CompanyCode)
        {
            return GetStream(this.RemoveAllWorkflows(Instance, CompanyCode), 2);
        }

        Stream ISYSPROWorkflowServiceRest.GetWorkflowInstances(string Instance, string CompanyCode, string WorkflowName, string CurrentStatus)
        {
            return GetStream(this.GetWorkflowInstances(Instance, CompanyCode, WorkflowName, CurrentStatus), 3);
        }

        Stream ISYSPROWorkflowServiceRest.GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode)
        {
            return GetStream(this.GetWorkflowOperations(Instance, WorkflowName, CompanyCode), 3);
        }

        Stream ISYSPROWorkflowServiceRest.SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply)
        {
            return GetStream(this.SendMessage(Instance, WorkflowName, OperationName, InputXml, CompanyCode, ContractName, WaitReply), 3);
        }

        Stream ISYSPROWorkflowServiceRest.LoadAllCompanyDetails(string Instance, string CompanyCode)
        {
            return GetStream(this.LoadAllCompanyDetails(Instance, CompanyCode), 1);
        }

        Stream ISYSPROWorkflowServiceRest.GetAvailableInstances()
        {
            return GetStream(this.GetAvailableInstances(), 0);
        }

        Stream ISYSPROWorkflowServiceRest.GetRestBaseAddress()
        {
            return GetStream(this.GetRestBaseAddress(), 0);
        }

        Stream ISYSPROWorkflowServiceRest.ValidateDirectoryExists(string FullDirectoryPath, bool CreateFolder)
        {
            return GetStream(this.ValidateDirectoryExists(FullDirectoryPath, CreateFolder), 0);
        }

        /// <summary>
        /// The REST parameter order differs from the typed method: Username and Password come
        /// before CompanyCode. The call below reorders them, so both lists must be checked
        /// together.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.SendTemplatedEmail(string ToAddresses, string FromAddress, string SmtpHost, string SmtpPort, string Instance, string MessageType, string Username, string Password, string CompanyCode, string SSLEnabled)
        {
            return GetStream(this.SendTemplatedEmail(ToAddresses, FromAddress, SmtpHost, SmtpPort, Instance, MessageType, CompanyCode, Username, Password, SSLEnabled), 2);
        }

        Stream ISYSPROWorkflowServiceRest.SendTemplatedEmailExchange(string ToAddresses, string FromAddress, string ExchangeAddress, string ExchangeDomain, string Instance, string CompanyCode, string ExchangeUsername, string ExchangePassword, string ExchangeVersion, string ExchangeValidateCertificate)
        {
            return GetStream(this.SendTemplatedEmailExchange(ToAddresses, FromAddress, ExchangeAddress, ExchangeDomain, Instance, CompanyCode, ExchangeUsername, ExchangePassword, ExchangeVersion, ExchangeValidateCertificate), 2);
        }

        Stream ISYSPROWorkflowServiceRest.GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode)
        {
            return GetStream(this.GetWorkflowOperationParameters(Instance, WorkflowName, OperationName, CompanyCode), 4);
        }

        Stream ISYSPROWorkflowServiceRest.StopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode)
        {
            return GetStream(this.StopWorkflow(Instance, WorkflowName, Version, CompanyCode), 4);
        }

        Stream ISYSPROWorkflowServiceRest.ForceStopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode)
        {
            return GetStream(this.ForceStopWorkflow(Instance, WorkflowName, Version, CompanyCode), 4);
        }

        Stream ISYSPROWorkflowServiceRest.StopAllWorkflows(string Instance)
        {
            return GetStream(this.StopAllWorkflows(Instance), 1);
        }

        Stream ISYSPROWorkflowServiceRest.GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            return GetStream(this.GetCurrentState(Instance, WorkflowName, KeyId, CompanyCode), 4);
        }

        /// <summary>
        /// This route and GetCurrentState above produce identical output, using the same typed
        /// method and the same level.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.GetCurrentStateParams(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            return GetStream(this.GetCurrentState(Instance, WorkflowName, KeyId, CompanyCode), 4);
        }

        Stream ISYSPROWorkflowServiceRest.ResumeWorkflow(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator)
        {
            return GetStream(this.ResumeWorkflow(Instance, WorkflowName, KeyId, CompanyCode, InstanceAction, Operator), 4);
        }

        /// <summary>
        /// Second route for ResumeWorkflow with the same typed call and level.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.ResumeWorkflowParams(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator)
        {
            return GetStream(this.ResumeWorkflow(Instance, WorkflowName, KeyId, CompanyCode, InstanceAction, Operator), 4);
        }

        Stream ISYSPROWorkflowServiceRest.GetVersion()
        {
            return GetStream(this.GetVersion(), 0);
        }

        Stream ISYSPROWorkflowServiceRest.GetBELMEVELConnectionSettings()
        {
            return GetStream(this.GetBELMEVELConnectionSettings(), 0);
        }

        Stream ISYSPROWorkflowServiceRest.CallGC()
        {
            return GetStream(this.CallGC(), 0);
        }

        /// <summary>
        /// Returns the stylesheet file named by XslName as an open stream. The path comes from an
        /// app setting or a built-in relative default, and each stylesheet name has its own setting
        /// key.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.GetBELMEVELOutputXsl(string XslName)
        {
            try
            {
                var XslPath = string.Empty;

                // The general output transform is the fallback; any XslName that matches none of
                // the three names below keeps this path.
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("sysprooutputtransform"))
                {
                    XslPath = "Templates\\BELMEVELOutputTransform.xsl";
                }
                else
                {
                    XslPath = ConfigurationManager.AppSettings["sysprooutputtransform"];
                }

                // Names are compared after ToUpper, so "BelmevelListOutputTransform" matches too.
                // A null XslName throws here and comes back as the message stream.
                if (XslName.ToUpper() == "BELMEVELLISTOUTPUTTRANSFORM")
                {
                    if (!ConfigurationManager.AppSettings.AllKeys.Contains("sysprolistoutputtransform"))
                    {
                        XslPath = "Templates\\BELMEVELListOutputTransform.xsl";
                    }
                    else
                    {
                        XslPath = ConfigurationManager.AppSettings["sysprolistoutputtransform"];
                    }
                }
                else if (XslName.ToUpper() == "BELMEVELTRACKINGTRANSFORM")
                {
                    if (!ConfigurationManager.AppSettings.AllKeys.Contains("sysprotrackingtransform"))
                    {
                        XslPath = "Templates\\BELMEVELTrackingTransform.xsl";
                    }
                    else
                    {
                        XslPath = ConfigurationManager.AppSettings["sysprotrackingtransform"];
                    }
                }
                else if (XslName.ToUpper() == "BELMEVELINSTANCESTRANSFORM")
                {
                    if (!ConfigurationManager.AppSettings.AllKeys.Contains("sysproinstancestransform"))
                    {
                        XslPath = "Templates\\BELMEVELInstancesTransform.xsl";
                    }
                    else
                    {
                        XslPath = ConfigurationManager.AppSettings["sysproinstancestransform"];
                    }
                }
                var fullXslPath = XslPath;
                // A path that does not exist as given (relative paths resolve against the working
                // directory) is retried relative to the executing assembly's folder. For example,
                // Templates\BELMEVELListOutputTransform.xsl under assembly folder D becomes D
                // followed by that relative path.
                if (!File.Exists(fullXslPath))
                {
                    var AssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Keeps everything up to and including the last directory separator, so the
                    // configured relative path can be appended directly.
                    var AssemblyDirectoryName = AssemblyPath.Substring(0, AssemblyPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    fullXslPath = AssemblyDirectoryName + XslPath;
                }
                if (File.Exists(fullXslPath))
                {
                    // The reader's underlying file stream is returned while still open, so the
                    // response can read it; the reader itself is never closed here.
                    var sr = new StreamReader(fullXslPath);
                    return sr.BaseStream;
                }
                else
                {
                    // A missing stylesheet ends up as the exception message streamed in the
                    // response body, not as an error status.
                    throw new FileNotFoundException("The SYSPRO xml stylesheet was not found", fullXslPath);
                }
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
        }

        /// <summary>
        /// Serves an image file from the folder holding the output stylesheet. The file is read
        /// into memory, and any name that resolves outside that folder is refused.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.GetImage(string ImageName)
        {
            FileStream fileStream = null;

            try
            {
                // No default is applied here. If the key is missing, XslPath is null,
                // File.Exists(null) returns false, and the concatenation below treats null as
                // empty, giving the assembly folder.
                var XslPath = ConfigurationManager.AppSettings["sysprooutputtransform"];

                if (!File.Exists(XslPath))
                {
                    var AssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    var AssemblyDirectoryName = AssemblyPath.Substring(0, AssemblyPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    XslPath = AssemblyDirectoryName + ConfigurationManager.AppSettings["sysprooutputtransform"];
                }

                // Everything up to and including the last backslash; a path without one gives an
                // empty string, handled by the "." fallback below.
                var XslDirectory = XslPath.Substring(0, XslPath.LastIndexOf("\\") + 1);

                var FullPath = XslDirectory + ImageName;

                // The base is normalised to a full path ending in a separator. This way a sibling
                // folder whose name merely starts with the same text does not pass the prefix
                // check.
                var BaseFullPath = Path.GetFullPath(string.IsNullOrEmpty(XslDirectory) ? "." : XslDirectory);
                if (!BaseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    BaseFullPath += Path.DirectorySeparatorChar;
                }
                // Compares fully resolved paths case-insensitively. For example, an ImageName of
                // ..\a.png resolves above the stylesheet folder, fails the prefix test and is
                // reported as not found.
                if (!Path.GetFullPath(FullPath).StartsWith(BaseFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileNotFoundException("The image was not found.", XslPath);
                }

                if (File.Exists(FullPath))
                {
                    // Copying into a MemoryStream lets the finally block close the file before the
                    // response is written; Position is reset so readers start at the first byte.
                    fileStream = File.OpenRead(FullPath);
                    var stream = new MemoryStream();
                    fileStream.CopyTo(stream);
                    stream.Position = 0;
                    return stream;
                }
                else
                {
                    throw new FileNotFoundException("The image was not found.", XslPath);
                }
            }
            catch (Exception ex)
            {
                return GetStream(ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the file handle is released on every path
                // that opened it.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// The typed method already returns a stream, so no GetStream wrapping or level applies
        /// here.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, string Secured)
        {
            return (this.CanCallOperation(Instance, WorkflowName, OperationName, CompanyCode, ENetGuid, Operator, RoleId, Secured));
        }

        Stream ISYSPROWorkflowServiceRest.GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status)
        {
            return GetStream(this.GetWorkflowInstanceInCurrentActivity(Instance, CompanyCode, WorkflowName, CurrentActivity, Status), 3);
        }

        Stream ISYSPROWorkflowServiceRest.GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId)
        {
            return GetStream(this.GetLatestTrackingDetailVariables(Instance, CompanyCode, WorkflowName, KeyId), 3);
        }

        /// <summary>
        /// Returns the typed method's stream directly, like CanCallOperation.
        /// </summary>
        Stream ISYSPROWorkflowServiceRest.GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded)
        {
            return GetWorkflowInstancesXml(Instance, WorkflowName, CompanyCode, Filter, VariablesIncluded);
        }

        #endregion REST Service

        #region IDisposable

        /// <summary>
        /// WCF calls Dispose when it releases an instance that implements IDisposable, which under
        /// PerCall happens after each call. This removes the two handlers the constructor added.
        /// New delegate objects work here because delegates compare equal when they share the same
        /// target instance and method.
        /// </summary>
        public void Dispose()
        {
            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                System.Windows.Forms.Application.ThreadException -= new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion IDisposable
    }
}
