/*
 * Hosts versioned workflow services for each instance and company, each in its own AppDomain
 * wrapper, and keeps their status, versions and usage counters in each company's SQL database.
 * LoadAllCompanyDetails fills the shared HostHelper.BELMEVELInstances map with company settings.
 * Most other public methods first check that map with CheckInstanceAndCompany, then read the
 * company's connection string and deployment path from it. Deployment downloads a workflow's
 * config, XAML and libraries into a TempDeploy folder, records the workflow in the database,
 * renames the folder to the version and hands it to StartService, which creates the domain, opens
 * the wrapper and files it in HostedWorkflows under a "name-version" key. Stopping and removing
 * undo this in a fixed order (close, check the recorded exception, dispose, unload the domain,
 * drop the key, update the database), while SendMessage authorizes the caller before invoking a
 * send sequence against the hosted service's address.
 */
using BELMEVELHostLibrary;
using BELMEVELInstanceLibrary;
using WelreVia.Helper;
using System;
using System.Activities;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WelreVia
{
    
    /// <summary>
    /// Instance state is limited to the two fields StartService sets before it creates a wrapper.
    /// Hosted services and company data live in the static HostHelper.BELMEVELInstances map, so
    /// separate instances of this class see and change the same workflows.
    /// </summary>
    public class BELMEVELWorkflowServiceManager
    {

        /// <summary>
        /// Passed, with the instance name, to every GlobalInstance created in this class.
        /// </summary>
        private const string Product = "BELMEVEL Workflow Services";
        /// <summary>
        /// Passed with Product to every GlobalInstance constructor; the class compares or changes
        /// it nowhere else.
        /// </summary>
        private const string Token = "YOUR_PRODUCT_TOKEN";
        /// <summary>
        /// Source file path of the workflow StartService is starting, passed as the wrapper's first
        /// constructor argument.
        /// </summary>
        string CurrentWorkflowFileName = string.Empty;
        /// <summary>
        /// Connection string of the company whose workflow StartService is starting;
        /// CreateNewWorkflow declares a local of the same name that hides this field.
        /// </summary>
        string ConnectionString = string.Empty;

        public BELMEVELWorkflowServiceManager()
        {
        }

        /// <summary>
        /// Returning null tells the runtime this handler could not resolve the requested assembly,
        /// so the load fails as it would without the handler.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) 
        {
            return null;
        }

        /// <summary>
        /// Deploys one version of a workflow and starts it. Version must parse as an int;
        /// WorkflowType "S" takes files from the Standard tree and any other value from Customized.
        /// The steps run in order: unload any hosted copy with the same key, download the files
        /// into TempDeploy, back up or delete the old database row, add the new row, rename the
        /// folder to the version and start the service. Failures are rethrown, and once the new row
        /// exists the catch also retires it.
        /// </summary>
        public BELMEVELOutput CreateNewWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode, string WorkflowType)
        {
            HostHelper.LogMessage(string.Format("CreateNewWorkflow - Instance: {0}, WorkflowName: {1}, Version: {2}, CompanyCode: {3}, WorkflowType: {4}", Instance, WorkflowName, Version, CompanyCode, WorkflowType));
            GlobalInstance MainBELMEVELInstance = null;
            // Set only after AddWorkflowToDatabase succeeds, so the catch retires a database row
            // only when one was written.
            bool NewWorkflowDeployed = false;
            string ReplacedPath = string.Empty;
            try
            {
                HostHelper.LogMessage("Verifying Company and Instance");
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                // The lookup key is the workflow name, a dash and the Version text as passed, e.g.
                // "Orders-000042". A running copy under that key is torn down before redeploying.
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WorkflowName + "-" + Version)) 
                {
                    //check if we have this workflow and version. Unload it if so.
                    HostHelper.LogMessage("Version is already deployed. Try retire and redeploy.");
                    HostHelper.WriteEventLogMessage(string.Format("The Version '{0}' of the Workflow '{1}' is already deployed and will therefore be removed and redeployed.", Version, WorkflowName), EventLogEntryType.Warning, Instance, CompanyCode);
                    RemotingObject RemotingObj = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName + "-" + Version];
                    // Unwrap returns the wrapper StartService created in the other domain; dynamic
                    // dispatch calls its CheckFaulted and Dispose. Dispose runs before
                    // AppDomain.Unload so the wrapper shuts down while its domain still exists.
                    dynamic Handle = RemotingObj.Handle.Unwrap();
                    HostHelper.LogMessage("Old version unwrapped, Checking for faults.");
                    // If CheckFaulted throws, the exception leaves through the catch and the old
                    // copy stays loaded and registered.
                    Handle.CheckFaulted();
                    Handle.Dispose();
                    HostHelper.LogMessage("Unloading from appdomain...");
                    // Unloading ends everything loaded in that domain; the key is removed only
                    // after it, so the map never points at an unloaded domain that is still
                    // listed.
                    AppDomain.Unload(RemotingObj.ObjectDomain);
                    HostHelper.LogMessage("Removing pointer...");
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Remove(WorkflowName + "-" + Version);
                }

                // 1B. Normalize the version and pad it to six digits.
                int VersionInt = int.Parse(Version);
                // E.g. Version "42" or "0042" both parse to 42 and become "000042", the folder
                // name read from the server tree. Values longer than six digits are not cut, so
                // "1234567" stays seven characters; a non-numeric Version throws FormatException
                // before anything is downloaded.
                string CompanyDeployedVersion = VersionInt.ToString().PadLeft(6, '0');
                // 2. Create new sys instance...
                HostHelper.LogMessage("Create BELMEVEL Instance...");
                // This GlobalInstance logs on as the configured workflow operator for the company
                // and serves only the file queries of the copy; the finally block disposes it on
                // every path.
                MainBELMEVELInstance = new GlobalInstance(Instance, Product, Token);
                MainBELMEVELInstance.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);                
                // 3. Get Company specifics...
                HostHelper.LogMessage("Getting company specifics...");
                string ConnectionString = string.Empty;
                string BaseDeploymentFolder = string.Empty;
                // Both values come from the CompanyInfo stored by LoadAllCompanyDetails;
                // DeploymentPath ends with "Company_<id>\" so folder names append directly.
                BaseDeploymentFolder = HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath;
                ConnectionString = HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString;
                // 4. Create workflow dir...
                if (!Directory.Exists(BaseDeploymentFolder))
                {
                    Directory.CreateDirectory(BaseDeploymentFolder);
                }
                // 5. Copy workflow to the server related to...
                HostHelper.LogMessage("Now copy the workflow for deployment...");
                // Files are staged under <deployment path><workflow>\TempDeploy\ and moved to the
                // version folder only after the database row is written, so a failed download
                // leaves the existing version folder untouched.
                BaseDeploymentFolder = BaseDeploymentFolder + WorkflowName + "\\TempDeploy\\";
                // Returns the downloaded config document, which supplies the version, source file
                // and descriptions below; the folder is passed by ref, but CopyWorkflowToDeploy
                // leaves it unchanged.
                XmlDocument DepForLater = CopyWorkflowToDeploy(MainBELMEVELInstance, ref BaseDeploymentFolder, CompanyCode, WorkflowName, CompanyDeployedVersion, WorkflowType);
                HostHelper.LogMessage("WF Copied, now getting service info from SQL.");
                // Null when the company has no current row for this workflow name; if several rows
                // match, GetWorkflowServiceInfo returns the last one read.
                WorkflowServiceInfo OldWorkflowInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                if (OldWorkflowInfo != null)
                {
                    // Versions are compared as plain strings against the Version argument exactly
                    // as it was passed in.
                    if (OldWorkflowInfo.WorkflowVersion != Version) 
                    {
                        //back up the old workflow version (only if it differs from the new version, else the old version is removed)
                        BackupOldWorkflowVersionToDatabase(CompanyCode, OldWorkflowInfo, ConnectionString);
                    }
                    //now remove it from the primary table.
                    RemoveWorkflowFromDatabase(CompanyCode, WorkflowName, ConnectionString);
                }
                // Built from scratch rather than from OldWorkflowInfo, so nothing of the previous
                // row carries over except what the config repeats.
                WorkflowServiceInfo WFServiceInfo = new WorkflowServiceInfo();
                //set the actual values...
                WFServiceInfo.WorkflowVersion = DepForLater.SelectSingleNode("//WorkflowConfig/WorkflowDetails/WorkflowCurrentVersion").InnerText;
                WFServiceInfo.WorkflowName = WorkflowName;
                string ServiceBaseAddress = ConfigurationManager.AppSettings["servicebaseaddress"];
                string ServiceBasePort = null;
                if (!string.IsNullOrEmpty(ServiceBasePort))
                {
                    ServiceBaseAddress = ServiceBaseAddress.Insert(ServiceBaseAddress.IndexOf("/"), String.Format(":{0}", ServiceBasePort));
                }

                ServiceBaseAddress = "net.pipe://" + ServiceBaseAddress;
                if (!ServiceBaseAddress.EndsWith("/"))
                {
                    ServiceBaseAddress = ServiceBaseAddress + "/";
                }
                WFServiceInfo.BaseAddress = ServiceBaseAddress + Instance + "/" + CompanyCode + "/" + WorkflowName;
                // Starts empty; StartService fills it from the wrapper's Open result and writes it
                // to the database.
                WFServiceInfo.ContractName = "";
                WFServiceInfo.Source = DepForLater.SelectSingleNode("//WorkflowConfig/WorkflowDetails/WorkflowSourceFile").InnerText;
                WFServiceInfo.BriefDescription = DepForLater.SelectSingleNode("//WorkflowConfig/WorkflowDetails/BriefDescription").InnerText;
                WFServiceInfo.KeyIdDescription = DepForLater.SelectSingleNode("//WorkflowConfig/WorkflowDetails/KeyIdDescription").InnerText;
                // Stored as Stopped so StartService does not take its early return for a service
                // already marked Started.
                WFServiceInfo.Status = (int)WorkflowServiceStatus.Stopped;
                HostHelper.LogMessage("Add wf to DB");
                AddWorkflowToDatabase(CompanyCode, WFServiceInfo, ConnectionString);
                NewWorkflowDeployed = true;
                // Swaps the TempDeploy segment for the config version, e.g. ...\Orders\TempDeploy\
                // becomes ...\Orders\000042\, the folder StartService reads the source file from.
                ReplacedPath = BaseDeploymentFolder.Replace("TempDeploy", WFServiceInfo.WorkflowVersion);
                if (Directory.Exists(ReplacedPath)) 
                {
                    // A failed delete of the existing version folder is ignored; Directory.Move
                    // then throws if the target still exists, and that error reaches the catch
                    // with the new row already written.
                    try 
                    {
                        Directory.Delete(ReplacedPath, true);
                    }
                    catch (Exception) 
                    {
                    }
                }
                Directory.Move(BaseDeploymentFolder, ReplacedPath);
                WFServiceInfo.Status = (int)WorkflowServiceStatus.Stopped;
                string ExceptionMessage = string.Empty;
                HostHelper.LogMessage("Starting Service...");
                // A start failure propagates to the catch; by then StartService has marked the row
                // Faulted and unloaded the domain it created.
                StartService(Instance, CompanyCode, WFServiceInfo, out ExceptionMessage, false, ServiceBaseAddress);
                HostHelper.LogMessage("Service Started.");
                // 9. Good to go...
                BELMEVELOutput Output = new BELMEVELOutput()
                {
                    Message = string.Format("WorkflowName '{0}' has successfully been created and started.", WorkflowName)
                };
                return Output;
            }
            catch (Exception ex)
            {
                // ForceStopWorkflow only retires the database row for the Version argument; the
                // staged or moved files are left in place.
                if (NewWorkflowDeployed) 
                {
                    ForceStopWorkflow(Instance, WorkflowName, Version, CompanyCode);
                }
                throw ex;
            }
            finally
            {
                // The GlobalInstance is disposed on success and failure alike, since nothing after
                // the copy uses it.
                if (MainBELMEVELInstance != null)
                {
                    MainBELMEVELInstance.Dispose();
                    MainBELMEVELInstance = null;
                }
            }
        }

        /// <summary>
        /// Starts every current and old version of each loaded company in one instance. Current
        /// versions start first, then old versions with OldVersion true so a stored Started status
        /// does not skip them. A failure for one workflow is logged and skipped, and a company
        /// whose workflow list cannot be read is skipped with a warning; the success message is
        /// returned either way.
        /// </summary>
        public BELMEVELOutput StartAllWorkflows(string Instance)
        {
            //called only once per start up by the workflow service manager. at this point, all instances, companies, adapters, dlls, everything is valid.
            try
            {
                // Same net.pipe prefix as CreateNewWorkflow builds; StartService derives every
                // service address from it, so restarted and newly deployed services share one
                // address layout.
                string ServiceBaseAddress = ConfigurationManager.AppSettings["servicebaseaddress"];
                string ServiceBasePort = null;
                if (!string.IsNullOrEmpty(ServiceBasePort))
                {
                    ServiceBaseAddress = ServiceBaseAddress.Insert(ServiceBaseAddress.IndexOf("/"), String.Format(":{0}", ServiceBasePort));
                }

                ServiceBaseAddress = "net.pipe://" + ServiceBaseAddress;
                if (!ServiceBaseAddress.EndsWith("/"))
                {
                    ServiceBaseAddress = ServiceBaseAddress + "/";
                }

                // The keys are the company codes stored by LoadAllCompanyDetails; indexing throws
                // KeyNotFoundException for an instance that was never loaded, and the outer catch
                // rethrows it.
                foreach (string CompanyCode in HostHelper.BELMEVELInstances[Instance].Keys)
                {
                    // safemode is "ALL" or text containing company codes, compared upper-cased by
                    // substring: "CO1;CO2" enables safe mode for CO1 and CO2, and also for any
                    // code contained in that text, such as CO.
                    string SafeModeSetting = ConfigurationManager.AppSettings["safemode"];
                    // Stays null when safe mode is off; UsePossibleErrorLogic guards every use of
                    // it below.
                    List<string> PossibleWorkflows = null;
                    bool UsePossibleErrorLogic = false;
                    if (!string.IsNullOrEmpty(SafeModeSetting))
                    {
                        if (SafeModeSetting.ToUpper() == "ALL" || SafeModeSetting.ToUpper().Contains(CompanyCode.ToUpper()))
                        {
                            UsePossibleErrorLogic = true;
                            //get possible error workflows
                            PossibleWorkflows = GetPossibleErrorWorkflows(Instance, CompanyCode);
                        }
                    }

                    bool Proceed = true;
                    List<string> AllWorkflows = null;
                    string ExceptionMessage = string.Empty;
                    try
                    {
                        AllWorkflows = GetAllWorkflows(Instance, CompanyCode);
                    }
                    catch (Exception ex)
                    {
                        Proceed = false;
                        // Only a warning is written; this company's workflows are not started, and
                        // the loop moves to the next company.
                        HostHelper.WriteEventLogMessage(string.Format("StartAllWorkflows GetAllWorkflows - {0}", ex.Message), EventLogEntryType.Warning, Instance, CompanyCode);
                    }
                    if (Proceed)
                    {
                        foreach (string WorkflowName in AllWorkflows)
                        {
                            //as Dependencies are loaded via helper methods, only configuration is in service file instead of an actual dll/workflow object, we don't need to worry.
                            try
                            {
                                WorkflowServiceInfo WFService = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                                bool AllowWFStart = true;
                                if (UsePossibleErrorLogic)
                                {
                                    // A workflow listed as a possible error is not started; its
                                    // row is set to SafeMode with the current time so the reason
                                    // for the skip is recorded.
                                    AllowWFStart = !PossibleWorkflows.Contains(WFService.WorkflowName + WFService.WorkflowVersion);
                                    if (!AllowWFStart)
                                    {
                                        StopWorkflowServiceDatabase(Instance, CompanyCode, WFService.WorkflowName, WorkflowServiceStatus.SafeMode, DateTime.Now, WFService.WorkflowVersion);
                                        HostHelper.WriteEventLogMessage(string.Format("Workflow '{0}' Version '{1}' was not started as the BELMEVEL Workflow Service was started in safemode and it could potentially cause an issue.", WFService.WorkflowName, WFService.WorkflowVersion), EventLogEntryType.Warning, Instance, CompanyCode);
                                    }
                                }
                                if (AllowWFStart)
                                {
                                    // OldVersion false: a row already marked Started makes
                                    // StartService return at once without hosting anything.
                                    StartService(Instance, CompanyCode, WFService, out ExceptionMessage, false, ServiceBaseAddress);
                                }
                            }
                            catch (Exception)
                            {
                                HostHelper.WriteEventLogMessage(string.Format("Unable to  start Workflow '{0}' Successfully.", WorkflowName), EventLogEntryType.Warning, Instance, CompanyCode);
                            }
                        }
                        //now all the old versions.
                        foreach (string WorkflowName in AllWorkflows)
                        {
                            // Old versions come from the old-versions table for the same name;
                            // each one found is started beside the current version in its own
                            // domain, keyed by name and version.
                            List<WorkflowServiceInfo> WorkflowVersions = GetAllOldWorkflowVersions(Instance, CompanyCode, WorkflowName);
                            foreach (WorkflowServiceInfo OldVersionService in WorkflowVersions)
                            {
                                try
                                {
                                    bool AllowWFStart = true;
                                    if (UsePossibleErrorLogic)
                                    {
                                        AllowWFStart = !PossibleWorkflows.Contains(OldVersionService.WorkflowName + OldVersionService.WorkflowVersion);
                                        if (!AllowWFStart)
                                        {
                                            StopWorkflowServiceDatabase(Instance, CompanyCode, OldVersionService.WorkflowName, WorkflowServiceStatus.SafeMode, DateTime.Now, OldVersionService.WorkflowVersion);
                                            HostHelper.WriteEventLogMessage(string.Format("Workflow '{0}' Version '{1}' was not started as the BELMEVEL Workflow Service was started in safemode and it could potentially cause an issue.", OldVersionService.WorkflowName, OldVersionService.WorkflowVersion), EventLogEntryType.Warning, Instance, CompanyCode);
                                        }
                                    }
                                    if (AllowWFStart)
                                    {
                                        // OldVersion true makes StartService ignore the stored
                                        // status and always attempt the start.
                                        StartService(Instance, CompanyCode, OldVersionService, out ExceptionMessage, true, ServiceBaseAddress);
                                    }
                                }
                                catch (Exception)
                                {
                                    HostHelper.WriteEventLogMessage(string.Format("Unable to  start Workflow '{0}' Successfully.", OldVersionService.WorkflowName), EventLogEntryType.Warning, Instance, CompanyCode);
                                }
                            }
                        }
                        // Written when the loops finish, even if some workflows failed and were
                        // logged above.
                        HostHelper.WriteEventLogMessage("All workflows in company started successfully.", EventLogEntryType.Information, Instance, CompanyCode);
                    }
                }

                return new BELMEVELOutput()
                {
                    Message = string.Format("All workflows have successfully been started.")
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes every workflow of one company. Current versions are closed and unloaded, the
        /// company's deployment folder is deleted, the database rows are cleared, then every
        /// remaining hosted entry (old versions) is closed and the map is replaced with an empty
        /// one.
        /// </summary>
        public BELMEVELOutput RemoveAllWorkflows(string Instance, string CompanyCode)
        {
            try
            {
                CheckInstanceAndCompany(ref Instance, CompanyCode);

                // Comes from the current service rows, so old versions are reached only through
                // the map loop further down.
                List<string> AllWorkflows = GetAllWorkflows(Instance, CompanyCode);

                foreach (string WorkflowName in AllWorkflows)
                {
                    WorkflowServiceInfo WFServiceInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                    // Key form is name-dash-version, e.g. "Orders-000042", matching what
                    // StartService registered.
                    string RemotingObjectIndex = WorkflowName + "-" + WFServiceInfo.WorkflowVersion;
                    if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(RemotingObjectIndex))
                    {
                        dynamic RemoteWFHandle = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[RemotingObjectIndex].Handle.Unwrap();
                        // Tell the IRemoteWorkflowService to close itself completely
                        RemoteWFHandle.Close();
                        RemoteWFHandle.Dispose();
                        // Unload follows Dispose, the same order StopWorkflow uses.
                        AppDomain.Unload(HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[RemotingObjectIndex].ObjectDomain);
                        try
                        {
                            // Deletes the whole company deployment folder, not just this
                            // workflow's; it runs once per hosted workflow, and any error,
                            // including a folder already gone, is ignored.
                            Directory.Delete(HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath, true); //force delete.
                        }
                        catch (Exception) { }
                        if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(RemotingObjectIndex))
                        {
                            HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Remove(RemotingObjectIndex);
                        }
                    }
                }
                // Runs after the current versions are unloaded; the hosted entries still in the
                // map are handled by the loop that follows.
                RemoveWorkflowsFromDatabase(Instance, CompanyCode);
                //the old versions left hosted are closed and unloaded too.
                foreach (RemotingObject OldVersion in HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Values)
                {
                    // No GetExceptionThrown check is made here; an exception from Close or Dispose
                    // leaves the method before the map is reset.
                    dynamic OldVersionHandle = OldVersion.Handle.Unwrap();
                    OldVersionHandle.Close();
                    OldVersionHandle.Dispose();
                    AppDomain.Unload(OldVersion.ObjectDomain);
                }
                //remove all from local DB too.
                HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows = new Dictionary<string, RemotingObject>();
                return new BELMEVELOutput()
                {
                    Message = string.Format("All workflows for company '{0}' has successfully been removed.", CompanyCode)
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Lists the operations of the hosted current version of a workflow. Errors never leave
        /// this method: they go to the event log and come back as an error output from
        /// HostHelper.GetExceptionOutput.
        /// </summary>
        public BELMEVELOutput GetWorkflowOperations(string Instance, string WorkflowNameIn, string CompanyCode)
        {
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                var WFServiceInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowNameIn);
                if (WFServiceInfo != null)
                {
                    // The service row is read a second time for its version, giving a key such as
                    // "Orders-000042".
                    var WorkflowName = WorkflowNameIn + "-" + GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowNameIn).WorkflowVersion;
                    if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WorkflowName))
                    {
                        BELMEVELListOutput Output = new BELMEVELListOutput();
                        dynamic RemoteWFHandle = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName].Handle.Unwrap();

                        List<string> Operations = RemoteWFHandle.GetOperations();

                        // The wrapper reports failures through GetExceptionThrown; a non-null
                        // result is rethrown here and then turned into error output by the catch.
                        Exception RaisedException = RemoteWFHandle.GetExceptionThrown();
                        if (RaisedException != null)
                        {
                            throw RaisedException;
                        }
                        foreach (string OperationName in Operations)
                        {
                            Output.ListOutput.Add(OperationName);
                        }
                        return Output;
                    }
                    else
                    {
                        HostHelper.WriteEventLogMessage(string.Format("GetWorkflowOperations - {0} - {1}", WorkflowNameIn, "Workflow version not found in hosted workflow lookup."), EventLogEntryType.Error, Instance, CompanyCode);
                        // Every hosted key is written to the event log so a mismatch between the
                        // database version and the hosted key can be seen.
                        foreach (string key in HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Keys)
                        {
                            HostHelper.WriteEventLogMessage(string.Format("GetWorkflowOperations - HostedWorkflows Contents: {0}", key), EventLogEntryType.Error, Instance, CompanyCode);
                        }
                        throw new Exception(string.Format("The workflow '{0}' for company '{1}' does not exist or is not deployed. The BELMEVEL Workflow Service may need to be restarted.", WorkflowName, CompanyCode));
                    }
                }
                else
                {
                    HostHelper.WriteEventLogMessage(string.Format("GetWorkflowOperations - {0} - {1}", WorkflowNameIn, "Workflow version not found in database."), EventLogEntryType.Error, Instance, CompanyCode);
                    throw new Exception(string.Format("The workflow '{0}' for company '{1}' does not exist or is not deployed. The BELMEVEL Workflow Service may need to be restarted.", WorkflowNameIn, CompanyCode));
                }
            }
            catch (Exception e)
            {
                HostHelper.WriteEventLogMessage(string.Format("GetWorkflowOperations - {0} - {1}", WorkflowNameIn, e.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(e.Message);
            }
        }


        /// <summary>
        /// Loads or refreshes the settings of every company in an instance, logging on with
        /// CompanyCode, and stores them in HostHelper.BELMEVELInstances. Companies listed in
        /// disabledcompanies are skipped; a company whose load fails is logged and skipped so the
        /// others still load. Only failures outside the per-company try, such as the company list
        /// query, are rethrown.
        /// </summary>
        public BELMEVELOutput LoadAllCompanyDetails(string Instance, string CompanyCode)
        {
            GlobalInstance MainBELMEVELInstance = null;
            try
            {
                // Presence of the DetailedLog key turns on file logging whatever its value; the
                // log file sits beside this assembly with ".Log" appended to its path.
                if (ConfigurationManager.AppSettings.AllKeys.Contains("DetailedLog"))
                {
                    HostHelper.LoggingEnabled = true;
                    HostHelper.LogFileName = Assembly.GetExecutingAssembly().Location + ".Log";
                }

                HostHelper.LogMessage("LoadAllCompanyDetails - Instance: " + Instance + "; Company: " + CompanyCode);

                List<string> DisabledCompanies = new List<string>();
                try
                {
                    // Semicolon separated ids, each trimmed: "A; B" gives "A" and "B".
                    // List.Contains compares them with CompanyId exactly and case sensitively.
                    string DisabledCompanyString = ConfigurationManager.AppSettings["disabledcompanies"];
                    if (!string.IsNullOrEmpty(DisabledCompanyString))
                    {
                        foreach (string Company in DisabledCompanyString.Split(';'))
                        {
                            DisabledCompanies.Add(Company.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    HostHelper.LogMessage("Load disabled companies - " + ex.Message);
                }

                // 1. Create a GlobalInstance that represents the configured instance
                MainBELMEVELInstance = new GlobalInstance(Instance, Product, Token);

                // 2. Query the company.xml file to get each enabled company...
                MainBELMEVELInstance.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                XmlDocument CompanyDoc = new XmlDocument();
                // COMQCO returns the company list; each Company element's CompanyId child drives
                // one iteration.
                CompanyDoc.LoadXml(MainBELMEVELInstance.Query("COMQCO", "<Query/>"));
                XmlNodeList Companies = CompanyDoc.SelectNodes("//Companies/Company");
                string CompanyId = string.Empty;

                foreach (XmlNode Company in Companies)
                {
                    // A Company element without CompanyId makes InnerText throw outside the
                    // per-company try, which ends the whole load through the outer catch.
                    CompanyId = Company.SelectSingleNode("CompanyId").InnerText;
                    if (!DisabledCompanies.Contains(CompanyId))
                    {
                        try
                        {
                            HostHelper.LogMessage("LoadAllCompanyDetails - Performing Company Query");
                            // 2.1 Get the deployment folder/conectionstring for the sql server
                            string Doc = MainBELMEVELInstance.Query("SWSQRY", "<Query><Key><FileType>CC</FileType><FileName>Company_" + CompanyId + "</FileName></Key></Query>");
                            HostHelper.LogMessage("LoadAllCompanyDetails - Company Query Complete");
                            // 2.2 Load and serialize
                            string DeploymentPath = string.Empty;
                            CompanyInfo CompanySettings = new CompanyInfo(Doc);
                            DeploymentPath = CompanySettings.DeploymentFolder;

                            if (!string.IsNullOrEmpty(DeploymentPath))
                            {
                                // DeploymentFolder is expected to end with a separator: "D:\WF\"
                                // gives "D:\WF\Company_A\". A company without a deployment folder
                                // gets no DeploymentPath and no settings file.
                                DeploymentPath = DeploymentPath + "Company_" + CompanyId + "\\";
                                CompanySettings.DeploymentPath = DeploymentPath;
                                if (!Directory.Exists(DeploymentPath))
                                {
                                    Directory.CreateDirectory(DeploymentPath);
                                }
                                // The settings file is rewritten from ToEncryptedString on every
                                // load, replacing the previous contents.
                                StreamWriter w = new StreamWriter(DeploymentPath + "DefaultEmailSettings.xml", false);
                                w.Write(CompanySettings.ToEncryptedString());
                                w.Close();
                            }
                            // 2.3 Set up shared memory structure...
                            if (!HostHelper.BELMEVELInstances.ContainsKey(Instance))
                            {
                                HostHelper.BELMEVELInstances.Add(Instance, new Dictionary<string, CompanyInfo>());
                            }
                            if (!HostHelper.BELMEVELInstances[Instance].ContainsKey(CompanyId))
                            {
                                HostHelper.BELMEVELInstances[Instance].Add(CompanyId, CompanySettings);
                            }
                            else
                            {
                                //Company has already loaded, this might be a refresh. We need to retain the hosted workflows on getting a new company document from the server.
                                Dictionary<string, RemotingObject> HostedWorkflows = HostHelper.BELMEVELInstances[Instance][CompanyId].HostedWorkflows;
                                HostHelper.BELMEVELInstances[Instance][CompanyId] = CompanySettings;
                                // The fresh CompanyInfo replaces the old one, so the existing
                                // hosted-workflow map is moved onto it; without this line the
                                // entry would hold whatever map the new CompanyInfo was built
                                // with.
                                HostHelper.BELMEVELInstances[Instance][CompanyId].HostedWorkflows = HostedWorkflows;
                                //reset the setup values for this company, this will refresh / update all existing hosted workflows...
                                foreach (RemotingObject Obj in HostHelper.BELMEVELInstances[Instance][CompanyId].HostedWorkflows.Values)
                                {
                                    dynamic Handle = Obj.Handle.Unwrap();
                                    // Each hosted wrapper receives the new settings text, instance
                                    // and company; a recorded exception from one stops the
                                    // refresh, is logged by the catch, and leaves later wrappers
                                    // on the old settings.
                                    Handle.SetupValues(HostHelper.BELMEVELInstances[Instance][CompanyId].ToString(), Instance, CompanyId);
                                    Exception ex = Handle.GetExceptionThrown();
                                    if (ex != null)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                            continue;
                        }
                        catch (Exception ex_Inner)
                        {
                            HostHelper.LogMessage("LoadAllCompanyDetails - Instance: " + Instance + "; Error:" + ex_Inner.ToString());
                            // The format puts the login company (CompanyCode) in {1} and the
                            // failing CompanyId in {2}.
                            HostHelper.WriteEventLogMessage(string.Format("LoadAllCompanyDetails - Using Company '{1}', Loading Company '{2}' - {0}", ex_Inner.Message, CompanyCode, CompanyId), EventLogEntryType.Error, Instance, CompanyCode);
                            continue;
                        }
                    }
                    else
                    {
                        // Disabled companies are not added to the map, so calls for them fail in
                        // CheckInstanceAndCompany.
                        HostHelper.WriteEventLogMessage(string.Format("LoadAllCompanyDetails - Company '{0}' is marked as disabled and was ignored.", CompanyId), EventLogEntryType.Information, Instance, CompanyCode);
                    }
                }
                return new BELMEVELOutput()
                {
                    Message = string.Format("All Company Details have successfully been loaded")
                };
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage("LoadAllCompanyDetails - Instance: " + Instance + "; Error:" + ex.Message);
                throw ex;
            }
            finally
            {
                if (MainBELMEVELInstance != null)
                {
                    MainBELMEVELInstance.Dispose();
                }
            }
        }

        /// <summary>
        /// Stops one hosted version: close, check for a recorded fault, dispose, unload the domain,
        /// drop the key, delete the version folder and retire the database row. A fault recorded by
        /// Close is thrown before Dispose, so the domain stays loaded and the key stays in the map.
        /// Throws when the name-version key is not hosted.
        /// </summary>
        public BELMEVELOutput StopWorkflow(string Instance, string WorkflowNameIn, string Version, string CompanyCode)
        {
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                // The key uses Version exactly as given, so it must match the stored version text,
                // e.g. "000042".
                var WorkflowName = WorkflowNameIn + "-" + Version;
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WorkflowName))
                {
                    dynamic RemoteWFHandle = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName].Handle.Unwrap();
                    // Tell the IRemoteWorkflowService to close itself completely
                    RemoteWFHandle.Close();
                    // Check to see if the IRemoteWorkflowService is faulted
                    Exception ExceptionThrown = RemoteWFHandle.GetExceptionThrown();
                    if (ExceptionThrown != null)
                    {
                        throw ExceptionThrown;
                    }

                    //the handle to the component. Need to Dispose on the handle prior to unloading it else the wcf service will hang.
                    RemoteWFHandle.Dispose();

                    // Now that everything is closed, unload the domain
                    AppDomain.Unload(HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName].ObjectDomain);
                    // Remove the object handle...
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName] = null;
                    // Remove the object from the Hostedlookup...
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Remove(WorkflowName);
                    
                    string BaseDeploymentFolder = string.Empty;
                    BaseDeploymentFolder = HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath;
                    // Folder layout is <deployment path><workflow>\<version>\, the folder
                    // CreateNewWorkflow moves files into.
                    BaseDeploymentFolder = BaseDeploymentFolder + WorkflowNameIn + "\\" + Version + "\\";
                    if (Directory.Exists(BaseDeploymentFolder))
                    {
                        Directory.Delete(BaseDeploymentFolder, true);
                    }
                    // Reached only after the folder delete; a delete failure throws first, leaving
                    // the service unloaded but its row not retired.
                    RetireWorkflowServiceDatabase(Instance, CompanyCode, WorkflowNameIn, WorkflowServiceStatus.Stopped, DateTime.Now, Version);
                    return new BELMEVELOutput()
                    {
                        IsError = false,
                        Message = string.Format("Workflow '{0}' Version '{1}' was stopped successfully", WorkflowNameIn, Version)
                    };
                }
                else
                {
                    // Written as an error before the exception, followed by the hosted keys in the
                    // file log, so the missing key can be compared with those present.
                    HostHelper.WriteEventLogMessage(string.Format("StopWorkflow - {0} - {1}", WorkflowNameIn, "Workflow version not found in hosted workflow lookup."), EventLogEntryType.Error, Instance, CompanyCode);
                    foreach (string key in HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Keys)
                    {
                        HostHelper.LogMessage(string.Format("StopWorkflow - HostedWorkflows Contents: {0}", key));
                    }
                    throw new Exception(string.Format("A started instance of workflow '{0}', '{1}' does not exist and therefore could not be stopped", WorkflowNameIn, Version));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Marks one version retired in the database without touching hosted domains or files;
        /// CreateNewWorkflow calls it to back out a row when the start fails.
        /// </summary>
        public BELMEVELOutput ForceStopWorkflow(string Instance, string WorkflowNameIn, string Version, string CompanyCode)
        {
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                RetireWorkflowServiceDatabase(Instance, CompanyCode, WorkflowNameIn, WorkflowServiceStatus.Stopped, DateTime.Now, Version);
                return new BELMEVELOutput()
                {
                    IsError = false,
                    Message = string.Format("Workflow '{0}' Version '{1}' was stopped successfully", WorkflowNameIn, Version)
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stops every workflow of every company in the instance; StopAllWorkflowServicesDatabase
        /// both updates the rows and unloads the domains.
        /// </summary>
        public BELMEVELOutput StopAllWorkflows(string Instance)
        {
            try
            {
                StopAllWorkflowServicesDatabase(Instance);
                return new BELMEVELOutput()
                {
                    IsError = false,
                    Message = string.Format("Workflows stopped successfully")
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends one message to an operation of a hosted workflow after an authorization check and
        /// returns the workflow's reply. Authorization passes through the disablerolesecurity
        /// setting, the SWSQSC security query, an ADMINOVERRIDE variable or a stored security
        /// linkage, tried in that order until one passes. A refused call returns an error output
        /// and sends an email notification instead of throwing; other failures are logged and
        /// rethrown.
        /// </summary>
        public BELMEVELOutput SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, bool WaitReply)
        {
            string OperatorNo = string.Empty;
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                // 2. Setup transport/send argumenmts...
                WorkflowServiceInfo WFServiceInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                if (WFServiceInfo == null)
                {
                    throw new Exception(string.Format("SendMessage - Workflow {0} with Operation {1} and Company {2} cannot be resolved.", WorkflowName, OperationName, CompanyCode));
                }
                // "#USEDEFAULT" selects the contract StartService stored for the current version.
                if (ContractName == "#USEDEFAULT")
                {
                    ContractName = WFServiceInfo.ContractName;
                }
                // 3. Check security caching...
                XmlDocument SecurityCacheDoc = new XmlDocument();
                
                if (InputXml.Contains("&") || InputXml.Contains("'") || InputXml.Contains("\""))
                {
                    // Only a bare '&' and the quotes in element text are escaped: markup and references stay.
                    if (InputXml.Contains("&"))
                    {
                        // Only an '&' that does not already start a named or numeric reference is
                        // replaced: "A & B" becomes "A &amp; B" while "&amp;" and "&#38;" stay as
                        // they are.
                        InputXml = Regex.Replace(InputXml, "&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    }
                    if (InputXml.Contains("'"))
                    {
                        // The lookahead needs a '<' reached over non-bracket characters, so a
                        // quote in element text such as "it's<" is replaced, while a quote inside
                        // a tag meets '>' first and is kept.
                        InputXml = Regex.Replace(InputXml, "'(?=[^<>]*<)", "&apos;");
                    }
                    if (InputXml.Contains("\""))
                    {
                        InputXml = Regex.Replace(InputXml, "\"(?=[^<>]*<)", "&quot;");
                    }
                }
                /*We could just pass an array with the variable name / value, but we need to respect old logic so that BELMEVEL ERP/Ecommerce links still work. (This was affecting multiple versions of our products).
                *We have these variables in use:
                * CFYSYSPRO = Y finding the operator and role ID
                * CFYSYSPRO = N finding the enet guid
                * BELMEVELOperator = BELMEVEL ERP/Ecommerce compatible.
                * If none of those variables are set, mark as unsecured.*/
                SecurityCacheDoc.LoadXml(InputXml);
                // These four values are filled from the input's Variables element and decide which
                // security query form is sent.
                bool IsBelmevelQuery = false;
                string EnetGuid = string.Empty;
                string RoleId = string.Empty;
                // CFYSYSPRO wins over the other two identity variables. With "Y" in any case the
                // operator and role go into an SO check and the call counts as a product receive
                // in the summary; any other value leaves IsBelmevelQuery false.
                if (SecurityCacheDoc.SelectSingleNode("//Variables/CFYSYSPRO") != null)
                {
                    IsBelmevelQuery = (SecurityCacheDoc.SelectSingleNode("//Variables/CFYSYSPRO").InnerText).ToUpper() == "Y";
                    if (SecurityCacheDoc.SelectSingleNode("//Variables/CFOPER") != null) 
                    {
                        OperatorNo = (SecurityCacheDoc.SelectSingleNode("//Variables/CFOPER").InnerText);
                    }
                    if (SecurityCacheDoc.SelectSingleNode("//Variables/CFROLE") != null)
                    {
                        RoleId = (SecurityCacheDoc.SelectSingleNode("//Variables/CFROLE").InnerText);
                    }
                }
                else if (SecurityCacheDoc.SelectSingleNode("//Variables/enetGuid") != null)
                {
                    IsBelmevelQuery = false;
                    EnetGuid = (SecurityCacheDoc.SelectSingleNode("//Variables/enetGuid").InnerText);
                }
                else if (SecurityCacheDoc.SelectSingleNode("//Variables/BELMEVELOperator") != null)
                {
                    IsBelmevelQuery = false;
                    OperatorNo = (SecurityCacheDoc.SelectSingleNode("//Variables/BELMEVELOperator").InnerText);
                }
                //left in for backward compatibility. If we can't find any operator or enet id, then it defaults to unsecured.
                bool IsSecured = false;
                // When disablerolesecurity is exactly "true" the call counts as authorized and no
                // security query is sent.
                if (ConfigurationManager.AppSettings["disablerolesecurity"] == "true")
                {
                    IsSecured = true;
                }
                if (!IsSecured)
                {
                    // The key carries workflow, company and operation plus one identity form: SO
                    // with operator and role, SE with the enet guid, or UO with an operator that
                    // may be empty. Values go through SecurityElement.Escape; the company and the
                    // UO operator are wrapped in CDATA instead.
                    var Query = new StringBuilder();
                    Query.Append("<Query><Key>");
                    Query.Append(string.Format("<Workflow>{0}</Workflow>", SecurityElement.Escape(WorkflowName)));
                    Query.Append(string.Format("<CompanyId><![CDATA[{0}]]></CompanyId>", CompanyCode));
                    Query.Append(string.Format("<Operation>{0}</Operation>", SecurityElement.Escape(OperationName)));
                    if (IsBelmevelQuery)
                    {
                        Query.Append(string.Format("<Operator>{0}</Operator>", SecurityElement.Escape(OperatorNo)));
                        Query.Append(string.Format("<RoleId>{0}</RoleId>", SecurityElement.Escape(RoleId)));
                        Query.Append("<SecType>SO</SecType>");
                    }
                    else if (!string.IsNullOrEmpty(EnetGuid))
                    {
                        Query.Append(string.Format("<enetGuid>{0}</enetGuid>", SecurityElement.Escape(EnetGuid)));
                        Query.Append("<SecType>SE</SecType>");
                    }
                    else if (!string.IsNullOrEmpty(OperatorNo))
                    {
                        Query.Append(string.Format("<Operator><![CDATA[{0}]]></Operator>", OperatorNo));
                        Query.Append("<SecType>UO</SecType>");
                    }
                    else
                    {
                        Query.Append("<Operator></Operator>");
                        Query.Append("<SecType>UO</SecType>");
                    }
                    Query.Append("</Key></Query>");

                    HostHelper.LogMessage("SendMessage Checking Security...");
                    string SecurityResult;
                    // A separate GlobalInstance, logged on as the workflow operator for this
                    // company, runs the query and is disposed in the finally even if the query
                    // throws.
                    GlobalInstance SecurityCheck = new GlobalInstance(Instance, Product, Token);
                    try
                    {
                        SecurityCheck.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                        SecurityResult = SecurityCheck.Query("SWSQSC", Query.ToString());
                    }
                    finally
                    {
                        SecurityCheck.Dispose();
                    }
                    HostHelper.LogMessage("SendMessage Security Checked");
                    bool CanDoOperation = false;
                    // Only a reply that parses as a bool counts; "True" in any case authorizes,
                    // and an unparsable reply leaves the call unauthorized for the checks below.
                    if (bool.TryParse(SecurityResult, out CanDoOperation))
                    {
                        IsSecured = CanDoOperation;
                    }
                }
                if (!IsSecured)
                {
                    if(SecurityCacheDoc.SelectSingleNode("//Variables/ADMINOVERRIDE") != null) 
                    {
                        // An ADMINOVERRIDE variable whose text equals the fixed constant
                        // authorizes the call.
                        if (SecurityCacheDoc.SelectSingleNode("//Variables/ADMINOVERRIDE").InnerText == "YOUR_ADMIN_OVERRIDE_KEY")
                        {
                            IsSecured = true;
                        }
                    }
                }
                //check the security linkage file of the workflow version the instance runs on
                if (!IsSecured)
                {
                    if (SecurityCacheDoc.SelectSingleNode("//Variables/SYSPROESL") != null) 
                    {
                        // KeyId must accompany SYSPROESL. Its tracking header version picks the
                        // folder, e.g. ...\Orders\000042\; a failed lookup gives null, which
                        // concatenates as an empty version segment.
                        string KeyId = (SecurityCacheDoc.SelectSingleNode("//Variables/KeyId")).InnerText;
                        string BaseFolder = HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath + WorkflowName + "\\" + GetCurrentWorkflowHeaderVersion(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString, WorkflowName, KeyId) + "\\";
                        //check if the file exists first, just to make sure.
                        if (System.IO.File.Exists(BaseFolder + "SL" + OperationName + ".sll") && System.IO.File.Exists(BaseFolder + WorkflowName + "_Config.xml")) 
                        {
                            XmlDocument Doc = new XmlDocument();
                            Doc.Load(BaseFolder + WorkflowName + "_Config.xml");
                            {
                                //check if the operation name is actually listed in the current workflow's version config file.
                                XmlNode SecurityLinkage = Doc.SelectSingleNode(string.Format("//SecurityLinkages[SecurityLinkage='{0}']", OperationName));
                                if (SecurityLinkage != null)
                                {
                                    string Header = (SecurityCacheDoc.SelectSingleNode("//Variables/SYSPROESL")).InnerText;
                                    // The .sll file holds a binary serialized map from KeyId to
                                    // Guid; access passes only when the Guid's default string form
                                    // (lowercase, hyphenated) equals the SYSPROESL text exactly.
                                    var LinkageGuids = (Dictionary<string, Guid>)BinarySerializationHelper.ReadFromFile(BaseFolder + "SL" + OperationName + ".sll");
                                    if (LinkageGuids.ContainsKey(KeyId))
                                    {
                                        IsSecured = (LinkageGuids[KeyId].ToString() == Header);
                                    }
                                }
                            }
                        }
                    }
                }
                if (IsSecured)
                {
                    // 4. Setup the send workflow (send receive and wait)
                    Activity SendWFActivity = new SendWorkflowMessageSequence(OperationName, ContractName, InputXml, WFServiceInfo.BaseAddress + "/{0}/" + ContractName, WaitReply, HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString, WorkflowName, WFServiceInfo.WorkflowVersion);

                    // Runs the send sequence synchronously; its outputs must include OutResult or
                    // the call fails with an exception.
                    IDictionary<string, object> SendWFOutput = WorkflowInvoker.Invoke(SendWFActivity);
                    // Exactly one of these counters is 1 per call, chosen by the CFYSYSPRO flag.
                    int IsBelmevelReceiveValue = 0;
                    int IsExternalValue = 0;
                    if (IsBelmevelQuery)
                    {
                        IsBelmevelReceiveValue = 1;
                    }
                    else
                    {
                        IsExternalValue = 1;
                    }
                    BELMEVELOutput Output = new BELMEVELOutput();
                    if (!SendWFOutput.ContainsKey("OutResult"))
                    {
                        throw new Exception("Error Receiving Reply from workflow");
                    }
                    else
                    {
                        if (SendWFOutput["OutResult"] != null)
                        {
                            // A reply starting "Error: " is returned as an error with its
                            // 7-character prefix removed: "Error: bad key" gives "bad key".
                            if (SendWFOutput["OutResult"].ToString().StartsWith("Error: "))
                            {
                                Output.Message = SendWFOutput["OutResult"].ToString().Substring(7);
                                Output.IsError = true;
                            }
                            else
                            {
                                Output.Message = SendWFOutput["OutResult"].ToString();
                            }
                        }
                        else
                        {
                            Output.Message = "No Output result found in send workflow";
                        }
                    }

                    // Adds one receive to the usage counters, in the product column when CFYSYSPRO
                    // was "Y" and the external column otherwise; the instance count is unchanged.
                    UpdateWorkflowInstancesSummary(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString, WorkflowName, 0, IsBelmevelReceiveValue, IsExternalValue);
                    return Output;
                }
                else
                {
                    BELMEVELOutput Output =  new BELMEVELOutput();
                    Output.IsError = true;
                    // OperatorNo is empty when no identity variable named an operator, so the
                    // message then shows an empty operator.
                    Output.Message = string.Format("Unauthorized access to operation '{0}' in workflow '{1}' by operator '{2}'.", OperationName, WorkflowName, OperatorNo.Trim());

                    // Reported as a FailureAudit through the notification helper rather than as an
                    // exception, so callers see an error output.
                    HostHelper.SendEmailNotifications(Output.Message, EventLogEntryType.FailureAudit, Instance, CompanyCode, true);
                    return Output;

                }
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage("SendMessage Error: " + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the parameter names of one operation of the hosted current version. The map is
        /// indexed directly, so a workflow with a database row but no hosted entry throws
        /// KeyNotFoundException; a null list from the wrapper means the operation does not exist.
        /// </summary>
        public BELMEVELOutput GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode)
        {
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                // 2. Check and make sure the workflow exists...
                WorkflowServiceInfo WFServiceInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                if (WFServiceInfo == null)
                {
                    throw new Exception(string.Format("GetWorkflowOperationParameters - Workflow {0} with Operation {1} and Company {2} cannot be resolved.", WorkflowName, OperationName, CompanyCode));
                }
                BELMEVELListOutput Output = new BELMEVELListOutput();
                // Key is name-dash-version from the current row, e.g. "Orders-000042"; old
                // versions cannot be reached through this method.
                dynamic RemoteWFHandle = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName + "-" + WFServiceInfo.WorkflowVersion].Handle.Unwrap();
                List<string> Params = RemoteWFHandle.GetParameters(OperationName);
                Exception RaisedException = RemoteWFHandle.GetExceptionThrown();
                if (RaisedException != null)
                {
                    throw RaisedException;
                }
                if (Params != null)
                {
                    Output.ListOutput = Params;
                }
                else
                {
                    throw new Exception(string.Format("The Operation '{0}' does not exist in the workflow '{1}'.", OperationName, WorkflowName));
                }
                return Output;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the same security query as SendMessage from explicit arguments and returns the
        /// raw SWSQSC reply without parsing it. SO needs an operator and a Secured value that is
        /// neither empty nor "FALSE" in any case; otherwise an enet guid gives SE, an operator
        /// alone gives UO, and no identity gives UO with an empty operator.
        /// </summary>
        public string CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, string Secured)
        {
            try
            {
                var Query = new StringBuilder();
                Query.Append("<Query><Key>");
                Query.Append(string.Format("<Workflow>{0}</Workflow>", SecurityElement.Escape(WorkflowName)));
                Query.Append(string.Format("<CompanyId><![CDATA[{0}]]></CompanyId>", CompanyCode));
                Query.Append(string.Format("<Operation>{0}</Operation>", SecurityElement.Escape(OperationName)));
                if (!string.IsNullOrEmpty(Operator) && !string.IsNullOrEmpty(Secured) && Secured.ToUpper() != "FALSE") 
                {
                    Query.Append(string.Format("<Operator>{0}</Operator>", SecurityElement.Escape(Operator)));
                    Query.Append(string.Format("<RoleId>{0}</RoleId>", SecurityElement.Escape(RoleId)));
                    Query.Append(string.Format("<SecType>SO</SecType>"));
                }
                else if (!string.IsNullOrEmpty(ENetGuid)) 
                {
                    Query.Append(string.Format("<enetGuid>{0}</enetGuid>", SecurityElement.Escape(ENetGuid)));
                    Query.Append(string.Format("<SecType>SE</SecType>"));
                }
                else if(!string.IsNullOrEmpty(Operator)) 
                {
                    Query.Append(string.Format("<Operator>{0}</Operator>", SecurityElement.Escape(Operator)));
                    Query.Append(string.Format("<SecType>UO</SecType>"));
                }
                else  
                {
                    Query.Append(string.Format("<Operator></Operator>"));
                    Query.Append(string.Format("<SecType>UO</SecType>"));
                }
                Query.Append("</Key></Query>");
                // Logged on as the workflow operator for the company; disposed in the finally
                // whether or not the query succeeds.
                GlobalInstance SecurityCheck = new GlobalInstance(Instance, Product, Token);
                string CanDoOperation;
                try
                {
                    SecurityCheck.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                    CanDoOperation = SecurityCheck.Query("SWSQSC", Query.ToString());
                }
                finally
                {
                    SecurityCheck.Dispose();
                }
                return CanDoOperation;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a host-control action for one workflow instance, identified by workflow and KeyId,
        /// and records TERMINATE or RESUME (any case) in the tracking tables. A workflow without a
        /// current row returns an error output instead of throwing. The result's error flag and
        /// message come from ActionSuccess and OutputMessage of the constructed sequence.
        /// </summary>
        public BELMEVELOutput Resume(string Instance, string CompanyCode, string WorkflowName, string KeyId, string InstanceAction, string Operator)
        {
            try
            {
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                WorkflowServiceInfo WFServiceInfo = GetWorkflowServiceInfo(Instance, CompanyCode, WorkflowName);
                if (WFServiceInfo == null)
                {
                    return new BELMEVELOutput()
                    {
                        IsError = true,
                        Message = string.Format("Workflow {0} is not currently deployed for company {1} and the action {2} cannot be performed.", WorkflowName, CompanyCode, InstanceAction)
                    };
                }
                string ConnectionString = HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString;
                // Guid.Empty when the tracking header lookup fails; GetWorkflowInstanceId logs the
                // cause instead of throwing.
                var InstanceId = GetWorkflowInstanceId(ConnectionString, WorkflowName, KeyId, Instance, CompanyCode);
                SendWorkflowMessageSequence SendWFActivity = new SendWorkflowMessageSequence(WFServiceInfo.BaseAddress + "/{0}/HostControl", ConnectionString, WorkflowName, WFServiceInfo.WorkflowVersion, InstanceId, KeyId, InstanceAction, Operator);
                // The database update does not depend on ActionSuccess; action names other than
                // these two update nothing here.
                if (InstanceAction.ToUpper() == "TERMINATE")
                {
                    TerminateWorkflowDB(ConnectionString, WorkflowName, KeyId, Operator);
                }
                else if (InstanceAction.ToUpper() == "RESUME")
                {
                    SetResumedDB(ConnectionString, WorkflowName, KeyId);
                }
                return new BELMEVELOutput()
                {
                    IsError = !SendWFActivity.ActionSuccess,
                    Message = SendWFActivity.OutputMessage
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds tracking XML for one workflow instance: one Item per tracking row with 1-based
        /// execution order, short activity type, the enclosing Receive, status text and duration.
        /// Rows come from dbo.GetTrackingDetails in its order, and the header dates fill gaps in
        /// row dates and give TotalExecutionTime.
        /// </summary>
        public string GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            CheckInstanceAndCompany(ref Instance, CompanyCode);

            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("[dbo].[GetTrackingDetails]", myConnection);
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                DateTime HeaderCompleteTime;
                DateTime HeaderStartTime;
                // Opens its own connection, so the reader on this connection can stay open
                // meanwhile.
                GetTrackingHeaderDates(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString, WorkflowName, KeyId, out HeaderStartTime, out HeaderCompleteTime);
                StringBuilder sb = new StringBuilder();
                // An http form of the same servicebaseaddress setting, placed in the BaseAddress
                // attribute for the stylesheet.
                string ServiceBaseAddress = "http://" + ConfigurationManager.AppSettings["servicebaseaddress"];

                sb.Append("<?xml-stylesheet type='text/xsl' href='../../../BELMEVELTrackingTransform.xsl' ?>");
                // TotalExecutionTime is a TimeSpan in its default text, e.g. "00:01:30" for 90
                // seconds; with no header start date it is measured from DateTime.MinValue.
                sb.Append(string.Format("<Query WorkflowName=\"{0}\" KeyId=\"{1}\" BaseAddress=\"{2}\" TotalExecutionTime=\"{3}\" >", WorkflowName, KeyId, ServiceBaseAddress, HeaderCompleteTime - HeaderStartTime));
                int OrderCount = 0;
                int CounterDepth = 0;
                string ParentActivityDescription = string.Empty;
                Dictionary<string, int> ActivityIteration = new Dictionary<string, int>();
                while (Reader.Read())
                {
                    sb.Append("<Item>");
                    //add 1 to the order counter before the reader is read, this allows the html/rss projections to display the value corretly as 1 (as arrays start at 0, our datatabase record would need to hold 1 to display 1)
                    OrderCount++;
                    sb.Append(string.Format("<ExecutionOrder><![CDATA[{0}]]></ExecutionOrder>", OrderCount));
                    string activityDescription = Reader["ActivityDescription"].ToString();
                    sb.Append(string.Format("<ActivityName><![CDATA[{0}]]></ActivityName>", activityDescription));
                    sb.Append(string.Format("<ActivityInstanceId><![CDATA[{0}]]></ActivityInstanceId>", Reader["ActivityInstanceId"].ToString()));
                    sb.Append(string.Format("<ActivityId><![CDATA[{0}]]></ActivityId>", Reader["ActivityNumber"].ToString()));
                    string activityTypeName = Reader["ActivityType"].ToString();
                    sb.Append(string.Format("<ActivityTypeFullName><![CDATA[{0}]]></ActivityTypeFullName>", activityTypeName));
                    // Keeps the text after the last '.', so
                    // "System.ServiceModel.Activities.Receive" gives "Receive"; a name with no '.'
                    // is kept whole because LastIndexOf returns -1.
                    sb.Append(string.Format("<ActivityType><![CDATA[{0}]]></ActivityType>", activityTypeName.Substring(activityTypeName.LastIndexOf(".") + 1)));

                    // Each Receive row starts a new group: CounterDepth counts Receives so far and
                    // every later row carries "n - description" of the latest one, e.g. rows after
                    // the second Receive "Approve" show "2 - Approve". Rows before the first
                    // Receive carry an empty parent.
                    if (activityTypeName == "System.ServiceModel.Activities.Receive")
                    {
                        if (!ActivityIteration.ContainsKey(activityDescription))
                        {
                            ActivityIteration.Add(activityDescription, 1);
                        }
                        else
                        {
                            ActivityIteration[activityDescription] = ActivityIteration[activityDescription] + 1;
                        }

                        CounterDepth++;
                        ParentActivityDescription = string.Format("{0} - {1}", CounterDepth, activityDescription);
                    }

                    sb.Append(string.Format("<ParentReceiveActivity><![CDATA[{0}]]></ParentReceiveActivity>", ParentActivityDescription));
                    sb.Append(string.Format("<Operator><![CDATA[{0}]]></Operator>", Reader["Operator"].ToString()));
                    sb.Append(string.Format("<Status><![CDATA[{0}]]></Status>", Reader["Status"].ToString()));
                    // Status is unboxed as an int; 201 to 204 map to text and every other value to
                    // "Unknown".
                    var Status = (int)Reader["Status"];

                    string StatusDescription = null;
                    if (Status == 201) { StatusDescription = "Executing"; }
                    else if (Status == 202) { StatusDescription = "Completed"; }
                    else if (Status == 203) { StatusDescription = "Canceled"; }
                    else if (Status == 204) { StatusDescription = "Error"; }
                    else { StatusDescription = "Unknown"; }

                    sb.Append(string.Format("<StatusDescription><![CDATA[{0}]]></StatusDescription>", StatusDescription));
                    object Start = Reader["ActivityStartDate"];
                    object End = Reader["ActivityEndDate"];
                    // A missing end uses the header end, which is the current time for an instance
                    // still running; a missing start uses the header start.
                    if (End is DBNull)
                    {
                        End = HeaderCompleteTime;
                    }
                    if (Start is DBNull)
                    {
                        Start = HeaderStartTime;
                    }
                    sb.Append(string.Format("<ExecutionTime><![CDATA[{0}]]></ExecutionTime>", (DateTime)End - (DateTime)Start));
                    sb.Append("</Item>");
                }

                sb.Append("</Query>");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }
        
        /// <summary>
        /// Reads an instance's start and end dates from dbo.GetWorkflowEndDate. A null end, or no
        /// row, gives the current local time so durations run up to now; a null start, or no row,
        /// gives DateTime.MinValue.
        /// </summary>
        void GetTrackingHeaderDates(string ConnectionString, string WorkflowName, string KeyId, out DateTime WorkflowStartDate, out DateTime WorkflowEndDate)
        {
            SqlConnection myConnection = null;
            SqlDataReader Reader = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("[dbo].[GetWorkflowEndDate]", myConnection);
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                if (Reader.Read())
                {
                    object EndDateValue = Reader["EndDate"];
                    if (!(EndDateValue is DBNull))
                    {
                        WorkflowEndDate = (DateTime)EndDateValue;
                    }
                    else
                    {
                        WorkflowEndDate = DateTime.Now.ToLocalTime();
                    }

                    object StartDateValue = Reader["StartDate"];
                    if (!(StartDateValue is DBNull))
                    {
                        WorkflowStartDate = (DateTime)StartDateValue;
                    }
                    else
                    {
                        WorkflowStartDate = DateTime.MinValue;
                    }
                }
                else
                {
                    WorkflowEndDate = DateTime.Now.ToLocalTime();
                    WorkflowStartDate = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Reader != null)
                {
                    Reader.Close();
                }
                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Encrypts text with BELMEVELEncryption.EncryptXMLString; used for the persisted summary
        /// strings.
        /// </summary>
        private string Encrypt(string InputStr)
        {
            try
            {
                BELMEVELEncryption Encryption = new BELMEVELEncryption();
                return Encryption.EncryptXMLString(InputStr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the UTF-8 bytes of the text with no other change; the bytes of a workflow name
        /// serve as the PersistIndex key of the persistence summary procedures.
        /// </summary>
        private byte[] PersistEncrypt(string InputStr)
        {
            try
            {
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("UTF-8");
                return enc.GetBytes(InputStr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns UTF-8 bytes back into text, the inverse of PersistEncrypt.
        /// </summary>
        private string PersistDecrypt(byte[] InputBytes)
        {
            try
            {
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("UTF-8");
                return enc.GetString(InputBytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Decrypts with BELMEVELEncryption.DecryptString; UpdateWorkflowInstancesSummary expects
        /// the result in "name/instances/productReceives/externalReceives" form.
        /// </summary>
        private string Decrypt(string InputStr)
        {
            try
            {
                BELMEVELEncryption Encryption = new BELMEVELEncryption();
                return Encryption.DecryptString(InputStr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the current service row of a workflow from dbo.GetWorkflowService. Returns null
        /// when there is no row, and the last row when several come back; the name is taken from
        /// the argument, not the row.
        /// </summary>
        public WorkflowServiceInfo GetWorkflowServiceInfo(string Instance, string CompanyCode, string WorkflowName)
        {
            SqlConnection myConnection = null;
            SqlDataReader Reader = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetWorkflowService", myConnection);
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                WorkflowServiceInfo WFServiceInfo = null;
                while (Reader.Read())
                {
                    WFServiceInfo = new WorkflowServiceInfo();
                    WFServiceInfo.WorkflowName = WorkflowName;
                    WFServiceInfo.BaseAddress = Reader["BaseAddress"].ToString();
                    WFServiceInfo.ContractName = Reader["DefaultContract"].ToString();
                    WFServiceInfo.Source = Reader["Source"].ToString();
                    // Status must come back as an int; another column type makes the unboxing cast
                    // throw.
                    WFServiceInfo.Status = (int)Reader["Status"];
                    WFServiceInfo.KeyIdDescription = Reader["KeyDescription"].ToString();
                    WFServiceInfo.BriefDescription = Reader["Description"].ToString();
                    WFServiceInfo.WorkflowVersion = Reader["Version"].ToString();
                }
                return WFServiceInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Adds the current service row and refreshes the persistence summary keyed by the workflow
        /// name's bytes. A name with no summary starts from the encrypted "name/0/0/0"; an existing
        /// summary is written back unchanged, with increment 1 only when it existed and
        /// AddWorkflowService returned 1, otherwise 0.
        /// </summary>
        private void AddWorkflowToDatabase(string CompanyCode, WorkflowServiceInfo WFServiceInfo, string ConnectionString)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                // 1. Check to see if this is an old workflow, increment if so...
                byte[] PersistIndex = PersistEncrypt(WFServiceInfo.WorkflowName);
                SqlCommand GetPersistanceSummaryCommand = new SqlCommand("dbo.GetWorkflowPersistanceSummary", myConnection);
                GetPersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                GetPersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                string ExistingPersistData = null;
                bool IncrementOldWF = false;
                // ExecuteScalar gives null for no row and DBNull for a null value; "as string"
                // maps both to null, so either counts as a new workflow.
                ExistingPersistData = GetPersistanceSummaryCommand.ExecuteScalar() as string;
                if (ExistingPersistData != null)
                {
                    IncrementOldWF = true;
                }
                else
                {
                    // A fresh summary such as "Orders/0/0/0": name, instances started, product
                    // receives, external receives.
                    ExistingPersistData = Encrypt(WFServiceInfo.WorkflowName + "/0/0/0");
                }
                SqlCommand myCommand = new SqlCommand("dbo.AddWorkflowService", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WFServiceInfo.WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@Description", WFServiceInfo.BriefDescription));
                myCommand.Parameters.Add(new SqlParameter("@KeyDescription", WFServiceInfo.KeyIdDescription));
                myCommand.Parameters.Add(new SqlParameter("@BaseAddress", WFServiceInfo.BaseAddress));
                myCommand.Parameters.Add(new SqlParameter("@Source", WFServiceInfo.Source));
                myCommand.Parameters.Add(new SqlParameter("@DefaultContract", WFServiceInfo.ContractName));
                myCommand.Parameters.Add(new SqlParameter("@Status", WFServiceInfo.Status));
                myCommand.Parameters.Add(new SqlParameter("@DateCreated", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@DateDeployed", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@StartDate", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@Version", WFServiceInfo.WorkflowVersion));
                myCommand.Parameters.Add(new SqlParameter("@PersistSummary", ExistingPersistData));
                SqlParameter ReturnValue = new SqlParameter("@Return_Value", DbType.Int32);


                ReturnValue.Direction = ParameterDirection.ReturnValue;
                myCommand.Parameters.Add(ReturnValue);
                myCommand.ExecuteNonQuery();
                // The procedure's return value, available only after ExecuteNonQuery has run.
                int RecordsReturned = (int)myCommand.Parameters["@Return_Value"].Value;
                int NewVersionNumber = 0;
                if (IncrementOldWF == true && RecordsReturned == 1)
                {
                    NewVersionNumber = 1;
                }
                myCommand = new SqlCommand("dbo.UpdateWorkflowPersistanceSummary", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                myCommand.Parameters.Add(new SqlParameter("@PersistData", ExistingPersistData));
                myCommand.Parameters.Add(new SqlParameter("@PersistDate", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@PersistIncrement", NewVersionNumber));
                myCommand.ExecuteNonQuery();
            }

            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Adds the given counts to a workflow's running totals and to the totals of the current
        /// day. Both live in encrypted "name/instances/productReceives/externalReceives" strings; a
        /// stored "Orders/5/3/2" with (0, 1, 0) becomes "Orders/5/4/2". The day row, keyed by local
        /// date as yyyyMMdd, starts from the passed counts when it does not exist yet.
        /// </summary>
        private void UpdateWorkflowInstancesSummary(string ConnectionString, string WorkflowName, int InstancesStarted, int BELMEVELReceives, int ExternalReceives)
        {
            try
            {
                SqlConnection myConnection = null;
                try
                {
                    byte[] PersistIndex = PersistEncrypt(WorkflowName);
                    myConnection = new SqlConnection(ConnectionString);
                    myConnection.Open();
                    SqlCommand GetPersistanceSummaryCommand = new SqlCommand("dbo.GetWorkflowInstancesSummary", myConnection);
                    GetPersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                    GetPersistanceSummaryCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    string ExistingPersistData = GetPersistanceSummaryCommand.ExecuteScalar() as string;
                    // When the instances summary is missing, the persistence summary is used
                    // instead; if that is missing too, a fresh zero summary is used and written
                    // with increment 1000 rather than 100.
                    if (ExistingPersistData == null)
                    {
                        GetPersistanceSummaryCommand = new SqlCommand("dbo.GetWorkflowPersistanceSummary", myConnection);
                        GetPersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                        GetPersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                        ExistingPersistData = GetPersistanceSummaryCommand.ExecuteScalar() as string;
                        int Increment = 100;
                        if (ExistingPersistData == null)
                        {
                            ExistingPersistData = Encrypt(WorkflowName + "/0/0/0");
                            Increment = 1000;
                        }
                        SqlCommand UpdatePersistanceSummaryCommand = new SqlCommand("dbo.UpdateWorkflowPersistanceSummary", myConnection);
                        UpdatePersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistData", ExistingPersistData));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistDate", DateTime.Now));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIncrement", Increment));
                        UpdatePersistanceSummaryCommand.ExecuteNonQuery();
                    }
                    string ClearData = Decrypt(ExistingPersistData);
                    string[] Variables = ClearData.Split('/');
                    // When the decrypted name differs from WorkflowName the persistence summary is
                    // rewritten with increment 1; the counts below still start from the stored
                    // numbers.
                    if (WorkflowName != Variables[0])
                    {
                        SqlCommand UpdatePersistanceSummaryCommand = new SqlCommand("dbo.UpdateWorkflowPersistanceSummary", myConnection);
                        UpdatePersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistData", ExistingPersistData));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistDate", DateTime.Now));
                        UpdatePersistanceSummaryCommand.Parameters.Add(new SqlParameter("@PersistIncrement", 1));
                        UpdatePersistanceSummaryCommand.ExecuteNonQuery();
                    }
                    // int.Parse throws when a field is not a number, and the index throws when the
                    // string has fewer than four parts.
                    int Instances = int.Parse(Variables[1]) + InstancesStarted;
                    int localBELMEVELReceives = int.Parse(Variables[2]) + BELMEVELReceives;
                    int localExternalReceives = int.Parse(Variables[3]) + ExternalReceives;
                    string NewPersistData = string.Format("{0}/{1}/{2}/{3}", WorkflowName, Instances, localBELMEVELReceives, localExternalReceives);
                    SqlCommand UpdateInstancesSummaryCommand = new SqlCommand("dbo.UpdateWorkflowInstancesSummary", myConnection);
                    UpdateInstancesSummaryCommand.CommandType = CommandType.StoredProcedure;
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@Instances", Instances));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@BELMEVELReceives", localBELMEVELReceives));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@ExternalReceives", localExternalReceives));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@PersistSummary", Encrypt(NewPersistData)));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@WorkflowDate", DateTime.Now));
                    UpdateInstancesSummaryCommand.Parameters.Add(new SqlParameter("@PersistIndex", PersistIndex));
                    UpdateInstancesSummaryCommand.ExecuteNonQuery();

                    GetPersistanceSummaryCommand = new SqlCommand("dbo.GetWorkflowInstancesDetail", myConnection);
                    GetPersistanceSummaryCommand.CommandType = CommandType.StoredProcedure;
                    GetPersistanceSummaryCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    // The day key is the local date as eight digits, year then month then day, the
                    // same key used by the update below.
                    GetPersistanceSummaryCommand.Parameters.Add(new SqlParameter("@WorkflowDate", ((DateTime.Now.ToLocalTime()).ToString("yyyyMMdd"))));

                    string ExistingPersistDetailData = GetPersistanceSummaryCommand.ExecuteScalar() as string;
                    int DetailInstances = InstancesStarted;
                    int DetailBELMEVELReceives = BELMEVELReceives;
                    int DetailExternalReceives = ExternalReceives;
                    // Day totals are the stored day counts plus this call's counts, or just this
                    // call's counts for a new day.
                    if (ExistingPersistDetailData != null)
                    {
                        string DetailClearData = Decrypt(ExistingPersistDetailData);
                        string[] DetailVariables = DetailClearData.Split('/');
                        DetailInstances = int.Parse(DetailVariables[1]) + InstancesStarted;
                        DetailBELMEVELReceives = int.Parse(DetailVariables[2]) + BELMEVELReceives;
                        DetailExternalReceives = int.Parse(DetailVariables[3]) + ExternalReceives;
                    }
                    string NewDetailPersistData = string.Format("{0}/{1}/{2}/{3}", WorkflowName, DetailInstances, DetailBELMEVELReceives, DetailExternalReceives);
                    SqlCommand UpdateInstancesDetailCommand = new SqlCommand("dbo.UpdateWorkflowInstancesDetail", myConnection);
                    UpdateInstancesDetailCommand.CommandType = CommandType.StoredProcedure;
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@WorkflowDate", ((DateTime.Now.ToLocalTime()).ToString("yyyyMMdd"))));
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@Instances", DetailInstances));
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@BELMEVELReceives", DetailBELMEVELReceives));
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@ExternalReceives", DetailExternalReceives));
                    UpdateInstancesDetailCommand.Parameters.Add(new SqlParameter("@PersistSummary", Encrypt(NewDetailPersistData)));
                    UpdateInstancesDetailCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                    {
                        myConnection.Close();
                        myConnection.Dispose();
                        myConnection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Deletes the current service row of a workflow through dbo.RemoveWorkflowService.
        /// </summary>
        void RemoveWorkflowFromDatabase(string CompanyCode, string WorkflowName, string ConnectionString)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.RemoveWorkflowService", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Copies a service row into the old-versions table through dbo.AddWorkflowOldVersion,
        /// stamping the created, deployed and start dates with the current time.
        /// </summary>
        void BackupOldWorkflowVersionToDatabase(string CompanyCode, WorkflowServiceInfo WFServiceInfo, string ConnectionString)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.AddWorkflowOldVersion", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WFServiceInfo.WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@Description", WFServiceInfo.BriefDescription));
                myCommand.Parameters.Add(new SqlParameter("@KeyDescription", WFServiceInfo.KeyIdDescription));
                myCommand.Parameters.Add(new SqlParameter("@BaseAddress", WFServiceInfo.BaseAddress));
                myCommand.Parameters.Add(new SqlParameter("@Source", WFServiceInfo.Source));
                myCommand.Parameters.Add(new SqlParameter("@DefaultContract", WFServiceInfo.ContractName));
                myCommand.Parameters.Add(new SqlParameter("@Status", WFServiceInfo.Status));
                myCommand.Parameters.Add(new SqlParameter("@DateCreated", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@DateDeployed", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@StartDate", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@Version", WFServiceInfo.WorkflowVersion));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Marks a version Started with its start time and the contract returned by the wrapper's
        /// Open.
        /// </summary>
        void StartWorkflowServiceDatabase(string Instance, string CompanyCode, string WorkflowName, WorkflowServiceStatus Status, DateTime StartDate, string ContractName, string Version)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.StartWorkflowService", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@Status", Status));
                myCommand.Parameters.Add(new SqlParameter("@StartDate", StartDate));
                myCommand.Parameters.Add(new SqlParameter("@DefaultContract", ContractName));
                myCommand.Parameters.Add(new SqlParameter("@Version", Version));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Records a status such as SafeMode or Faulted with an end time for one version through
        /// dbo.StopWorkflowService.
        /// </summary>
        void StopWorkflowServiceDatabase(string Instance, string CompanyCode, string WorkflowName, WorkflowServiceStatus Status, DateTime EndDate, string Version)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.StopWorkflowService", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@Status", Status));
                myCommand.Parameters.Add(new SqlParameter("@EndDate", EndDate));
                myCommand.Parameters.Add(new SqlParameter("@Version", Version));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Retires one version through dbo.RetireWorkflowService with the given status and end
        /// time.
        /// </summary>
        void RetireWorkflowServiceDatabase(string Instance, string CompanyCode, string WorkflowName, WorkflowServiceStatus Status, DateTime EndDate, string Version)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.RetireWorkflowService", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@Version", Version));
                myCommand.Parameters.Add(new SqlParameter("@Status", Status));
                myCommand.Parameters.Add(new SqlParameter("@EndDate", EndDate));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// For each company of the instance: sets every current and old version row to Stopped with
        /// the current time, marks each version's server config as not deployed, then closes,
        /// disposes and unloads every hosted domain and clears the map. A company whose update
        /// fails is logged and its hosted workflows stay loaded; errors after the update leave
        /// through the outer catch.
        /// </summary>
        void StopAllWorkflowServicesDatabase(string Instance)
        {
            try
            {
                foreach (KeyValuePair<string, CompanyInfo> Option in HostHelper.BELMEVELInstances[Instance])
                {
                    bool Proceed = true;
                    CompanyInfo CompanyClassObj = Option.Value;
                    SqlConnection myConnection = null;
                    try
                    {
                        myConnection = new SqlConnection(CompanyClassObj.ConnectionString);
                        myConnection.Open();
                        // Updates every row with no filter; the date is written as text in
                        // yyyyMMdd HH:mm:ss form and the status as the Stopped value 101.
                        string QueryString = "UPDATE [dbo].[WorkflowMaster] SET Status=" + (int)WorkflowServiceStatus.Stopped + ", EndDate='" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss") + "'";
                        SqlCommand myCommand = new SqlCommand(QueryString, myConnection);
                        myCommand.CommandType = CommandType.Text;
                        myCommand.ExecuteNonQuery();
                        //clear old versions as well. Don't worry about the query as to not fail if there are no old versions.
                        QueryString = "UPDATE [dbo].[OldWorkflowVersions] SET Status=" + (int)WorkflowServiceStatus.Stopped + ", EndDate='" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss") + "'";
                        myCommand = new SqlCommand(QueryString, myConnection);
                        myCommand.CommandType = CommandType.Text;
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        HostHelper.WriteEventLogMessage(string.Format("StopAllWorkflowServicesDatabase - {0}", ex.Message), EventLogEntryType.Warning, Instance, Option.Key);
                        Proceed = false;
                    }
                    finally
                    {
                        if (myConnection != null)
                        {
                            myConnection.Close();
                            myConnection.Dispose();
                            myConnection = null;
                        }
                    }
                    //now dirty all loaded workflows...
                    if (Proceed)
                    {
                        // SetConfigDeployed logs its own failures, so one config that cannot be
                        // updated does not stop the rest.
                        foreach (string WorkflowName in GetAllWorkflows(Instance, Option.Key))
                        {
                            WorkflowServiceInfo WFServiceInfo = GetWorkflowServiceInfo(Instance, Option.Key, WorkflowName);
                            SetConfigDeployed(Instance, Option.Key, WorkflowName, WFServiceInfo.WorkflowVersion, false);
                            List<WorkflowServiceInfo> OldVersionInfo = GetAllOldWorkflowVersions(Instance, Option.Key, WorkflowName);
                            foreach (WorkflowServiceInfo Info in OldVersionInfo)
                            {
                                SetConfigDeployed(Instance, Option.Key, WorkflowName, Info.WorkflowVersion, false);
                            }
                        }

                        // Same close, dispose and unload order as StopWorkflow, but no
                        // GetExceptionThrown check is made.
                        foreach (RemotingObject obj in CompanyClassObj.HostedWorkflows.Values)
                        {
                            dynamic Handle = obj.Handle.Unwrap();
                            // Tell the IRemoteWorkflowService to close itself completely
                            Handle.Close();
                            Handle.Dispose();
                            // Now that everything is closed, unload the domain
                            AppDomain.Unload(obj.ObjectDomain);
                        }
                        CompanyClassObj.HostedWorkflows.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs dbo.ClearWorkflowServices against the company's database.
        /// </summary>
        void RemoveWorkflowsFromDatabase(string Instance, string CompanyCode)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.ClearWorkflowServices", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Like GetWorkflowOperations but for an explicit version, so old versions can be queried;
        /// the key is name, dash and the Version text as given. Errors are logged and returned as
        /// error output.
        /// </summary>
        public BELMEVELOutput GetWorkflowVersionOperations(string Instance, string WorkflowNameIn, string Version, string CompanyCode)
        {
            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                string WorkflowName = WorkflowNameIn + "-" + Version;
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WorkflowName))
                {
                    BELMEVELListOutput Output = new BELMEVELListOutput();
                    dynamic RemoteWFHandle = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WorkflowName].Handle.Unwrap();

                    List<string> Operations = RemoteWFHandle.GetOperations();

                    Exception RaisedException = RemoteWFHandle.GetExceptionThrown();
                    if (RaisedException != null)
                    {
                        throw RaisedException;
                    }
                    foreach (string OperationName in Operations)
                    {
                        Output.ListOutput.Add(OperationName);
                    }
                    return Output;
                }
                else
                {
                    throw new Exception(string.Format("The workflow '{0}' for company '{1}' does not exist or is not deployed", WorkflowName, CompanyCode));
                }
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("GetWorkflowOperations - {0} - {1}", WorkflowNameIn, ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return HostHelper.GetExceptionOutput(ex.Message);
            }
        }

        /// <summary>
        /// Returns the workflow names of the company's current service rows.
        /// </summary>
        public List<string> GetAllWorkflows(string Instance, string CompanyCode)
        {
            CheckInstanceAndCompany(ref Instance, CompanyCode);
            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetAllWorkflowServices", myConnection);
                // CommandType.Text with a bare procedure name works because SQL Server runs a
                // procedure named as the first statement of a batch without EXEC.
                myCommand.CommandType = CommandType.Text;
                Reader = myCommand.ExecuteReader();
                List<string> WorkflowList = new List<string>();
                while (Reader.Read())
                {
                    WorkflowList.Add(Reader["WorkflowName"].ToString());
                }
                return WorkflowList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Returns the KeyIds of tracking headers for a workflow, limited to one Status when
        /// CurrentStatus is not empty; both values are sent as parameters.
        /// </summary>
        public List<string> GetWorkflowInstances(string Instance, string CompanyCode, string WorkflowName, string CurrentStatus)
        {
            CheckInstanceAndCompany(ref Instance, CompanyCode);
            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                string QueryString = string.Empty;
                if (!string.IsNullOrEmpty(CurrentStatus))
                {
                    QueryString = "select KeyId from [dbo].[TrackingHeader] where WorkflowName = @WorkflowName and Status = @Status";
                }
                else
                {
                    QueryString = "select KeyId from [dbo].[TrackingHeader] where WorkflowName = @WorkflowName";
                }
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand(QueryString, myConnection);
                myCommand.CommandType = CommandType.Text;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName ?? string.Empty));
                if (!string.IsNullOrEmpty(CurrentStatus))
                {
                    myCommand.Parameters.Add(new SqlParameter("@Status", CurrentStatus));
                }
                Reader = myCommand.ExecuteReader();
                List<string> WorkflowList = new List<string>();
                while (Reader.Read())
                {
                    WorkflowList.Add(Reader["KeyId"].ToString());
                }
                return WorkflowList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Returns the names and fills three parallel lists from dbo.GetWorkflowsSummary, so index
        /// i of every list describes the same row.
        /// </summary>
        public List<string> GetAllWorkflowsWithDescriptions(string Instance, string CompanyCode, out List<string> lstDescriptions, out List<string> lstVersions, out List<string> lstTransactions)
        {
            CheckInstanceAndCompany(ref Instance, CompanyCode);
            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetWorkflowsSummary", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                List<string> WorkflowList = new List<string>();
                lstDescriptions = new List<string>();
                lstVersions = new List<string>();
                lstTransactions = new List<string>();
                while (Reader.Read())
                {
                    WorkflowList.Add(Reader["WorkflowName"].ToString());
                    lstDescriptions.Add(Reader["Description"].ToString());
                    lstVersions.Add(Reader["Version"].ToString());
                    lstTransactions.Add(Reader["Transactions"].ToString());
                }
                Reader.Close();
                return WorkflowList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Returns every old version row of a workflow, in procedure order, or an empty list when
        /// there are none.
        /// </summary>
        public List<WorkflowServiceInfo> GetAllOldWorkflowVersions(string Instance, string CompanyCode, string WorkflowName)
        {
            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                List<WorkflowServiceInfo> Retval = new List<WorkflowServiceInfo>();
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetOldWorkflowVersions", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                Reader = myCommand.ExecuteReader();
                while (Reader.Read())
                {
                    WorkflowServiceInfo WFServiceInfo = new WorkflowServiceInfo();
                    WFServiceInfo.WorkflowName = WorkflowName;
                    WFServiceInfo.BaseAddress = Reader["BaseAddress"].ToString();
                    WFServiceInfo.ContractName = Reader["DefaultContract"].ToString();
                    WFServiceInfo.Source = Reader["Source"].ToString();
                    WFServiceInfo.Status = (int)Reader["Status"];
                    WFServiceInfo.KeyIdDescription = Reader["KeyDescription"].ToString();
                    WFServiceInfo.BriefDescription = Reader["Description"].ToString();
                    WFServiceInfo.WorkflowVersion = Reader["Version"].ToString();
                    Retval.Add(WFServiceInfo);
                }
                return Retval;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Returns XML fragments naming the current activity and status of one instance, one pair
        /// per row from dbo.GetCurrentWorkflowActivity; the out values hold the last row. No rows
        /// throws.
        /// </summary>
        public string GetCurrentWorkflowState(string Instance, string CompanyCode, string WorkflowName, string KeyId, out string ActivityName, out string ActivityStatus)
        {
            try
            {
                SqlDataReader Reader = null;
                SqlConnection myConnection = null;
                try
                {
                    myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand("dbo.GetCurrentWorkflowActivity", myConnection);
                    myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                    myCommand.CommandType = CommandType.StoredProcedure;
                    Reader = myCommand.ExecuteReader();
                    StringBuilder sb = new StringBuilder();
                    ActivityName = string.Empty;
                    ActivityStatus = string.Empty;
                    while (Reader.Read())
                    {
                        ActivityName = Reader["ActivityDescription"].ToString();
                        ActivityStatus = Reader["Status"].ToString();
                        sb.Append(string.Format("<CurrentActivityName>{0}</CurrentActivityName>", ActivityName));
                        sb.Append(string.Format("<CurrentActivityStatus>{0}</CurrentActivityStatus>", ActivityStatus));
                    }
                    if (string.IsNullOrEmpty(sb.ToString()))
                    {
                        throw new Exception(string.Format("No instance of Workflow '{0}' with KeyId '{1}' exists in the tracking data of Company '{2}'", WorkflowName, KeyId, CompanyCode));
                    }
                    return sb.ToString();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                    {
                        myConnection.Close();
                        myConnection.Dispose();
                        myConnection = null;
                    }
                    if (Reader != null)
                    {
                        Reader.Close();
                        Reader.Dispose();
                        Reader = null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks up the InstanceId of a tracking header by workflow and KeyId. Any failure,
        /// including no matching row, is logged as a warning and returns Guid.Empty.
        /// </summary>
        public Guid GetWorkflowInstanceId(string ConnectionString, string WorkflowName, string KeyId, string Instance, string CompanyCode)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                string QueryString = "SELECT [InstanceId] FROM [dbo].[TrackingHeader] WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId";
                SqlCommand myCommand = new SqlCommand(QueryString, myConnection);
                myCommand.CommandType = CommandType.Text;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName ?? string.Empty));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId ?? string.Empty));
                // ExecuteScalar returns null for no row; unboxing null to Guid throws, and the
                // catch then returns Guid.Empty.
                return (Guid)myCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("GetWorkflowInstanceId - {0}", ex.Message), EventLogEntryType.Warning, Instance, CompanyCode);
                return Guid.Empty;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Reads one named variable of a workflow instance; null when there is no row or the value
        /// is not a string.
        /// </summary>
        public string GetWorkflowVariable(string Instance, string CompanyCode, string WorkflowName, string KeyId, string VariableName)
        {
            try
            {
                SqlConnection myConnection = null;
                try
                {
                    myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand("dbo.GetWorkflowVariable", myConnection);
                    myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                    myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                    myCommand.Parameters.Add(new SqlParameter("@Name", VariableName));
                    myCommand.CommandType = CommandType.StoredProcedure;
                    return myCommand.ExecuteScalar() as string;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                    {
                        myConnection.Close();
                        myConnection.Dispose();
                        myConnection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Maps each variable name to its latest value for one instance; a null value stays null,
        /// and a repeated name makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId)
        {
            SqlDataReader Reader = null;
            SqlConnection myConnection = null;
            try
            {
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetLatestTrackingDetailVariables", myConnection);
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                Dictionary<string, string> Variables = new Dictionary<string, string>();
                while (Reader.Read())
                {
                    Variables.Add(Reader["Name"].ToString(), (Reader["Value"] as string));
                }
                return Variables;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Returns KeyIds of instances on the given current activity, filtered here when Status is
        /// not empty by comparing it with the Status column read as a string.
        /// </summary>
        public List<string> GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status)
        {
            SqlConnection myConnection = null;
            SqlDataReader Reader = null;
            try
            {
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetWorkflowInstancesOnCurrentActivity", myConnection);
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@CurrentActivity", CurrentActivity));
                myCommand.CommandType = CommandType.StoredProcedure;
                Reader = myCommand.ExecuteReader();
                
                List<string> KeyIds = new List<string>();
                while (Reader.Read())
                {
                    if (string.IsNullOrEmpty(Status))
                    {
                        KeyIds.Add(Reader["KeyId"] as string);
                    }
                    else 
                    {
                        if (Status == Reader["Status"] as string) 
                        {
                            KeyIds.Add(Reader["KeyId"] as string);
                        }
                    }
                }
                return KeyIds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                    Reader = null;
                }
            }
        }

        /// <summary>
        /// Builds instance list XML for a workflow: one WorkflowInstance per KeyId with dates,
        /// status, latest activity and selected variables. Variables become columns through a SQL
        /// PIVOT over TrackingDetailVariables, using either the comma separated VariablesIncluded
        /// or every distinct name stored for the workflow. QueryString becomes a WHERE clause
        /// through HostHelper.ProcessFilter.
        /// </summary>
        public string QueryWorkflowInstances(string Instance, string WorkflowName, string CompanyCode, string QueryString, string VariablesIncluded)
        {
            SqlConnection myConnection = null;
            SqlDataReader RelevantVariablesReader = null;
            SqlDataReader AllInstancesReader = null;

            try
            {
                // 1. Validate the instance/Company combinations...
                CheckInstanceAndCompany(ref Instance, CompanyCode);
                string ProcessedQueryString = HostHelper.ProcessFilter(QueryString);
                StringBuilder sb = new StringBuilder();
                string ServiceBaseAddress = "http://" + ConfigurationManager.AppSettings["servicebaseaddress"];
                sb.Append("<?xml-stylesheet type='text/xsl' href='../../../BELMEVELInstancesTransform.xsl' ?>");
                // The root element carries the workflow name and the http base address for the
                // stylesheet.
                sb.AppendFormat("<Query  WorkflowName=\"{0}\" BaseAddress=\"{1}\">", WorkflowName, ServiceBaseAddress);
                string InstanceVars = string.Empty;
                List<string> InstanceVarsList = new List<string>();

                // 1. Get a list of all unique variables for this workflow...
                myConnection = new SqlConnection(HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString);
                myConnection.Open();
                if (!string.IsNullOrEmpty(VariablesIncluded))
                {
                    // E.g. "Amount, Customer" gives "[Amount], [Customer]" in the pivot list and
                    // the trimmed names as output columns.
                    foreach (string VariableName in VariablesIncluded.Split(','))
                    {
                        InstanceVarsList.Add(VariableName.Trim());
                        if (!string.IsNullOrEmpty(InstanceVars))
                        {
                            InstanceVars += ", ";
                        }
                        InstanceVars += QuoteIdentifier(VariableName);
                    }
                    // A substring check, so any listed text containing "BELMEVELOperator" stops
                    // the extra pivot column from being added.
                    if (!VariablesIncluded.Contains("BELMEVELOperator"))
                    {
                        InstanceVars += ", [BELMEVELOperator]";
                    }
                }
                else
                {
                    string command = "SELECT distinct Name FROM dbo.TrackingDetailVariables WHERE WorkflowName = @WorkflowName";
                    // Distinct variable names for the workflow; KeyId is skipped because it is
                    // already a column of the inner select.
                    RelevantVariablesReader = new SqlCommand(command, myConnection)
                    {
                        CommandType = CommandType.Text,
                        Parameters = { new SqlParameter("@WorkflowName", WorkflowName ?? string.Empty) }
                    }.ExecuteReader();
                    while (RelevantVariablesReader.Read())
                    {
                        string VariableName = RelevantVariablesReader["Name"] as string;
                        if (VariableName != "KeyId")
                        {
                            if (!string.IsNullOrEmpty(InstanceVars))
                            {
                                InstanceVars += ", ";
                            }
                            InstanceVars += QuoteIdentifier(VariableName);
                            InstanceVarsList.Add(VariableName);
                        }
                    }
                    if (string.IsNullOrEmpty(InstanceVars))
                    {
                        //We need to get at least one column, else the query fails...
                        InstanceVars = "[BELMEVELOperator]";
                    }
                    // Closed before the main query because the same connection carries the second
                    // reader.
                    RelevantVariablesReader.Close();
                    RelevantVariablesReader = null;
                }

                //2. Query all relevant instances...
                StringBuilder QueryBuilder = new StringBuilder();
                // SELECT * returns the non-pivoted columns (Status, WorkflowName, KeyId, Version,
                // dates, CurrentActivity) plus one column per pivoted name.
                QueryBuilder.AppendLine("SELECT *");
                QueryBuilder.AppendLine("FROM (");
                QueryBuilder.AppendLine("SELECT");
                QueryBuilder.AppendLine("H.Status,");
                QueryBuilder.AppendLine("D.WorkflowName,");
                QueryBuilder.AppendLine("D.KeyId,");
                QueryBuilder.AppendLine("H.Version,");
                QueryBuilder.AppendLine("H.StartDate,");
                QueryBuilder.AppendLine("H.EndDate,");
                QueryBuilder.AppendLine("D.ActivityDescription as [CurrentActivity],");
                QueryBuilder.AppendLine("V.Name,");
                QueryBuilder.AppendLine("V.Value");
                QueryBuilder.AppendLine("FROM dbo.TrackingDetailVariables V");
                QueryBuilder.AppendLine("LEFT JOIN dbo.TrackingHeader H");
                QueryBuilder.AppendLine("ON V.KeyId = H.KeyId and V.WorkflowName = H.WorkflowName");
                QueryBuilder.AppendLine("LEFT JOIN dbo.TrackingDetail D");
                QueryBuilder.AppendLine("ON D.KeyId = V.KeyId and D.WorkflowName = V.WorkflowName");
                // The correlated subquery keeps only each instance's tracking row with the highest
                // ActivityInstanceId, so CurrentActivity is the latest activity; the pivot then
                // takes the MAX of each variable's values per instance.
                QueryBuilder.AppendLine("WHERE V.WorkflowName = @WorkflowName and D.ActivityInstanceId=(select MAX(C.ActivityInstanceId) from [dbo].[TrackingDetail] C Where C.WorkflowName=D.WorkflowName And C.KeyId = D.KeyId )");
                QueryBuilder.AppendLine(") AS PivotData");
                QueryBuilder.AppendLine("PIVOT (");
                QueryBuilder.AppendLine("Max(Value)");
                QueryBuilder.AppendLine("FOR Name IN (");
                QueryBuilder.AppendLine(InstanceVars);
                QueryBuilder.AppendLine(")");
                QueryBuilder.AppendLine(")");
                QueryBuilder.AppendLine("AS PivotTable");
                if (!string.IsNullOrEmpty(ProcessedQueryString))
                {
                    // The processed filter is appended as text and refers to pivot output columns,
                    // such as Status or a variable name.
                    QueryBuilder.AppendLine(string.Format("Where {0}", ProcessedQueryString));
                }
                
                //3. Project XML.
                sb.Append("<ColumnsReturned>");
                // The six fixed columns come first, then the variable columns, the same order in
                // which each instance's values are written.
                sb.AppendFormat("<Column>{0}</Column>", "KeyId");
                sb.AppendFormat("<Column>{0}</Column>", "StartDate");
                sb.AppendFormat("<Column>{0}</Column>", "EndDate");
                sb.AppendFormat("<Column>{0}</Column>", "Status");
                sb.AppendFormat("<Column>{0}</Column>", "CurrentActivity");
                sb.AppendFormat("<Column>{0}</Column>", "BELMEVELOperator");
                foreach (string VariableName in InstanceVarsList)
                {
                    sb.AppendFormat("<Column>{0}</Column>", VariableName);
                }
                sb.Append("</ColumnsReturned>");
                AllInstancesReader = new SqlCommand(QueryBuilder.ToString(), myConnection)
                {
                    CommandType = CommandType.Text,
                    Parameters = { new SqlParameter("@WorkflowName", WorkflowName ?? string.Empty) }
                }.ExecuteReader();
                while (AllInstancesReader.Read())
                {
                    // Both the 201-204 and the 1-4 codes are mapped; any other status keeps the
                    // default "Completed".
                    string StatusDescription = "Completed";
                    var Status = (int)AllInstancesReader["Status"];
                    switch (Status)
                    {
                        case 201:
                            StatusDescription = "Executing"; break;
                        case 202:
                            StatusDescription = "Completed"; break;
                        case 203:
                            StatusDescription = "Canceled"; break;
                        case 204:
                            StatusDescription = "Error"; break;

                        case 1:
                            StatusDescription = "Executing"; break;
                        case 2:
                            StatusDescription = "Completed"; break;
                        case 4:
                            StatusDescription = "Canceled"; break;
                        case 3:
                            StatusDescription = "Error"; break;
                            
                    }
                    sb.Append("<WorkflowInstance>");
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "StatusDescription", StatusDescription);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "KeyId", AllInstancesReader["KeyId"]);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "StartDate", AllInstancesReader["StartDate"]);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "EndDate", AllInstancesReader["EndDate"]);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "Status", AllInstancesReader["Status"]);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "CurrentActivity", AllInstancesReader["CurrentActivity"]);
                    sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "BELMEVELOperator", AllInstancesReader["BELMEVELOperator"]);
                    foreach (string VariableName in InstanceVarsList)
                    {
                        // Columns are read by trimmed name, so each listed variable must exist as
                        // a pivot column or the reader throws.
                        sb.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", VariableName, AllInstancesReader[VariableName]);
                    }
                    sb.Append("</WorkflowInstance>");
                }
                sb.Append("</Query>");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (RelevantVariablesReader != null)
                {
                    RelevantVariablesReader.Close();
                }
                if (AllInstancesReader != null)
                {
                    AllInstancesReader.Close();
                }
                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Wraps a name as a bracketed SQL identifier, doubling every ']'. An already bracketed
        /// name is unwrapped first so it is not quoted twice: "Amount" and "[Amount]" both give
        /// "[Amount]", and "a]b" gives "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string Name)
        {
            string Trimmed = (Name ?? string.Empty).Trim();
            if (Trimmed.Length >= 2 && Trimmed.StartsWith("[") && Trimmed.EndsWith("]"))
            {
                Trimmed = Trimmed.Substring(1, Trimmed.Length - 2).Replace("]]", "]");
            }
            return "[" + Trimmed.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Lists the instance names currently in HostHelper.BELMEVELInstances.
        /// </summary>
        public BELMEVELOutput GetAvailableInstances()
        {
            try
            {
                return (new BELMEVELListOutput()
                {
                    IsError = false,
                    ListOutput = HostHelper.BELMEVELInstances.Keys.ToList()
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Starts one version of a workflow in a new AppDomain. A current version already marked
        /// Started returns at once with an empty contract. Otherwise it unloads any hosted copy
        /// with the same key, downloads the files again if the source is missing, creates the
        /// wrapper, registers and opens it, and marks the row Started. On failure it unloads the
        /// new domain, removes the key, marks the row Faulted and rethrows.
        /// </summary>
        void StartService(string Instance, string CompanyCode, WorkflowServiceInfo WFServiceInfo, out string ContractName, bool OldVersion, string ServiceBaseAddress)
        {
            AppDomain HostingDomain = null;
            try
            {
                HostHelper.LogMessage(string.Format("Starting Workflow '{0}' Version '{1}'...", WFServiceInfo.WorkflowName, WFServiceInfo.WorkflowVersion));
                // Assigned first so the out value is set on the early return and on the exception
                // path.
                ContractName = string.Empty;
                if (WFServiceInfo.Status == (int)WorkflowServiceStatus.Started && OldVersion == false)
                {
                    //already started, can be disregarded...
                    return;
                }

                // A copy already registered under the same key is torn down first, as in
                // CreateNewWorkflow.
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion))
                {
                    //check if we have this workflow and version. Unload it if so.
                    HostHelper.WriteEventLogMessage(string.Format("The Version '{0}' of the Workflow '{1}' is already deployed and will therefore be removed and redeployed.", WFServiceInfo.WorkflowName, WFServiceInfo.WorkflowVersion), EventLogEntryType.Warning, Instance, CompanyCode);
                    RemotingObject RemotingObj = HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows[WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion];
                    dynamic Handle = RemotingObj.Handle.Unwrap();
                    Handle.CheckFaulted();
                    Handle.Dispose();
                    AppDomain.Unload(RemotingObj.ObjectDomain);
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Remove(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion);
                }
                WFServiceInfo.BaseAddress = ServiceBaseAddress + Instance + "/" + CompanyCode + "/" + WFServiceInfo.WorkflowName;
                // E.g. <deployment path>Orders\000042\Orders.xaml for source "Orders.xaml"; the
                // field keeps this for the wrapper's constructor.
                CurrentWorkflowFileName = HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath + WFServiceInfo.WorkflowName + "\\" + WFServiceInfo.WorkflowVersion + "\\" + WFServiceInfo.Source;
                ConnectionString = HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString;
                HostHelper.LogMessage("Create remoting framework...");
                RemotingObject ObjectInstance = new RemotingObject();
                // The domain is named after the HostedWorkflows key, name-dash-version.
                AppDomain Domain = AppDomain.CreateDomain(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion);
                HostingDomain = Domain;
                ObjectInstance.ObjectDomain = Domain;
                HostHelper.LogMessage("App domain created");
                string PersistDelay = string.Empty;
                try
                {
                    // persistencedelay is passed to the wrapper as text; a missing key gives null.
                    PersistDelay = ConfigurationManager.AppSettings["persistencedelay"];
                }
                catch (Exception) { }
                //the workflow is missing from the deployment folder, copy it down again.
                if (!System.IO.File.Exists(CurrentWorkflowFileName))
                {
                    GlobalInstance CopyInstance = null;
                    try
                    {
                        CopyInstance = new GlobalInstance(Instance, Product, Token);
                        CopyInstance.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                        string WorkingDirectory = HostHelper.BELMEVELInstances[Instance][CompanyCode].DeploymentPath + WFServiceInfo.WorkflowName + "\\" + WFServiceInfo.WorkflowVersion + "\\";
                        HostHelper.LogMessage("Copying WF to deployment folder");
                        // Downloads again into the version folder, always from the Customized
                        // tree; CopyWorkflowToDeploy deletes and recreates that folder first.
                        CopyWorkflowToDeploy(CopyInstance, ref WorkingDirectory, CompanyCode, WFServiceInfo.WorkflowName, WFServiceInfo.WorkflowVersion, "C");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        if (CopyInstance != null)
                        {
                            CopyInstance.Dispose();
                        }
                    }
                }
                HostHelper.LogMessage("CreateInstanceFrom with assemblies...");
                // The wrapper assembly is found beside this one by replacing "WelreVia.dll" in
                // this assembly's path. Constructor arguments in order: source file, base address,
                // connection string, name, version, instance, company, persistence delay and the
                // company settings text.
                ObjectInstance.Handle = Domain.CreateInstanceFrom(Assembly.GetExecutingAssembly().Location.Replace("WelreVia.dll", "WelreViaWrapper.dll"),
                                                                    "WelreViaWrapper.WorkflowHostWrapper",
                                                                    false,
                                                                    BindingFlags.CreateInstance,
                                                                    null,
                                                                    new object[] {CurrentWorkflowFileName, 
                                                                                    WFServiceInfo.BaseAddress, 
                                                                                    ConnectionString, 
                                                                                    WFServiceInfo.WorkflowName, 
                                                                                    WFServiceInfo.WorkflowVersion,
                                                                                    Instance,
                                                                                    CompanyCode,
                                                                                    PersistDelay,
                                                                                    HostHelper.BELMEVELInstances[Instance][CompanyCode].ToString()
                                                                    }, null, null);

                dynamic TempHandle = ObjectInstance.Handle.Unwrap();

                // Construction failures are reported through GetExceptionThrown and checked before
                // the wrapper is registered.
                Exception WCFException = TempHandle.GetExceptionThrown();

                if (WCFException != null)
                {
                    throw WCFException;
                }

                // Registered before Open so the catch can remove the key and unload the domain if
                // Open fails.
                if (!HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.ContainsKey(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion))
                {
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Add(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion, ObjectInstance);
                }

                // Open returns the contract name, which is stored on the service info and in the
                // database.
                ContractName = TempHandle.Open();
                Exception ex = TempHandle.GetExceptionThrown();
                if (ex != null)
                {
                    throw ex;
                }
                WFServiceInfo.ContractName = ContractName;
                StartWorkflowServiceDatabase(Instance, CompanyCode, WFServiceInfo.WorkflowName, WorkflowServiceStatus.Started, DateTime.Now, ContractName, WFServiceInfo.WorkflowVersion);
                HostHelper.LogMessage(string.Format("Workflow '{0}' Version '{1}' started successfully.", WFServiceInfo.WorkflowName, WFServiceInfo.WorkflowVersion));
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage(string.Format("Error starting Workflow '{0}' Version '{1}' - {2}", WFServiceInfo.WorkflowName, WFServiceInfo.WorkflowVersion, ex.ToString()));
                // HostingDomain is null only when the failure came before the new domain existed;
                // an unload error is ignored so the Faulted status is still written.
                if (HostingDomain != null)
                {
                    try
                    {
                        AppDomain.Unload(HostingDomain);
                    }
                    catch (Exception)
                    {
                    }
                    HostHelper.BELMEVELInstances[Instance][CompanyCode].HostedWorkflows.Remove(WFServiceInfo.WorkflowName + "-" + WFServiceInfo.WorkflowVersion);
                }
                // Written for every failure, including ones before the new domain existed, such as
                // a failed teardown of the previous copy.
                StopWorkflowServiceDatabase(Instance, CompanyCode, WFServiceInfo.WorkflowName, WorkflowServiceStatus.Faulted, DateTime.Now, WFServiceInfo.WorkflowVersion);
                throw ex;
            }
        }

        /// <summary>
        /// Throws when the instance, or the company under it, is not in
        /// HostHelper.BELMEVELInstances. Instance is passed by ref but left unchanged.
        /// </summary>
        void CheckInstanceAndCompany(ref string Instance, string CompanyCode)
        {
            try
            {
                if (!HostHelper.BELMEVELInstances.ContainsKey(Instance))
                {
                    throw new Exception(string.Format("BELMEVEL Workflow Service has not loaded the BELMEVEL Instance '{0}' correctly and it is consequently unavailable.", Instance));
                }
                else
                {
                    if (!HostHelper.BELMEVELInstances[Instance].ContainsKey(CompanyCode))
                    {
                        throw new Exception(string.Format("BELMEVEL Workflow Service has not loaded Company '{1}' for the BELMEVEL Instance '{0}' correctly and it's workflows are consequently unavailable.", Instance, CompanyCode));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        List<string> GetImagesToCopy(string HtmlBody)
        {
            try
            {
                string UpperHTMLBody = HtmlBody.ToUpper();
                List<string> Output = new List<string>();
                int StartIndex = 0;
                while (UpperHTMLBody.IndexOf("SRC=\"", StartIndex) != -1)
                {
                    StartIndex = UpperHTMLBody.IndexOf("SRC=\"", StartIndex) + 5;
                    int FileNameLength = UpperHTMLBody.IndexOf("\"", StartIndex) - StartIndex;
                    string FileName = HtmlBody.Substring(StartIndex, FileNameLength);
                    if (FileName.StartsWith("file:///"))
                    {
                        FileName = FileName.Remove(0, 8);
                        FileName = FileName.Replace("/", "\\");
                        FileName = FileName.Replace("%20", " ");
                    }
                    Output.Add(FileName);
                }
                return Output;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetches a version's config from the Customized tree, sets WorkflowDeployed to "True" or
        /// "False" and posts it back through SWSTSW. Failures are logged and never thrown, so
        /// callers carry on.
        /// </summary>
        void SetConfigDeployed(string Instance, string CompanyCode, string WorkflowName, string Version, bool Deployed)
        {
            GlobalInstance MainBELMEVELInstance = null;
            try
            {
                MainBELMEVELInstance = new GlobalInstance(Instance, Product, Token);
                MainBELMEVELInstance.SetOperatorDetails(HostHelper.WorkflowOperator, HostHelper.WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                // Version is used as given, e.g. "000042", and the path always starts /Customized.
                string NewLocation = "/Company_" + CompanyCode + "/Workflows/" + WorkflowName + "/" + Version + "/" + WorkflowName;
                NewLocation = "/Customized" + NewLocation;
                XmlDocument ConfigFile = new XmlDocument();
                ConfigFile.LoadXml(MainBELMEVELInstance.Query("SWSQRY", string.Format("<Query><Key><FileType>CF</FileType><FileName>{0}_Config.xml</FileName></Key></Query>", NewLocation)));
                ConfigFile.SelectSingleNode("//WorkflowConfig/WorkflowDetails/WorkflowDeployed").InnerText = Deployed.ToString();
                StringBuilder sb = new StringBuilder();
                sb.Append("<PostSwstsw>");
                sb.Append("<Parameters>");
                sb.Append("<FileType>{0}</FileType>");
                sb.Append("<FileName><![CDATA[{1}]]></FileName>");
                sb.Append("<CompanyId><![CDATA[{2}]]></CompanyId>");
                sb.Append("<ControlType>W</ControlType>");
                sb.Append("<WFVersion>" + Version + "</WFVersion>");
                sb.Append("</Parameters>");
                sb.Append("</PostSwstsw>");
                // Fills the template: FileType CC, FileName the workflow name, CompanyId the
                // company; the version sits in WFVersion and the changed config is the post body.
                MainBELMEVELInstance.Post("SWSTSW", string.Format(sb.ToString(), "CC", WorkflowName, CompanyCode), ConfigFile.OuterXml);
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("WorkflowHostWrapper SetConfigDeployed - '{0}'", ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
            }
            finally
            {
                if (MainBELMEVELInstance != null)
                {
                    MainBELMEVELInstance.Dispose();
                }
            }
        }

        /// <summary>
        /// Marks an instance terminated with the operator and the current time.
        /// </summary>
        void TerminateWorkflowDB(string ConnectionString, string WorkflowName, string KeyId, string Operator)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("[dbo].[UpdateWorkflowTerminated]", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                myCommand.Parameters.Add(new SqlParameter("@CompletedTime", DateTime.Now));
                myCommand.Parameters.Add(new SqlParameter("@Operator", Operator));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Marks an instance resumed through dbo.SetWorkflowResumed.
        /// </summary>
        void SetResumedDB(string ConnectionString, string WorkflowName, string KeyId)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("[dbo].[SetWorkflowResumed]", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Downloads a workflow version into BaseDeploymentFolder (config, XAML, dependencies,
        /// activity libraries, email templates and their images) and returns the loaded config. The
        /// folder is emptied first. Any downloaded library or dependency whose assembly name starts
        /// "SA_BELMEVEL," needs the company's PF query to return true, or deployment stops with an
        /// exception.
        /// </summary>
        XmlDocument CopyWorkflowToDeploy(GlobalInstance MainBELMEVELInstance, ref string BaseDeploymentFolder, string CompanyCode, string WorkflowName, string VersionPad, string WorkflowType)
        {
            try
            {
                HostHelper.LogMessage("CopyWorkflowToDeploy...");
                if (Directory.Exists(BaseDeploymentFolder))
                {
                    Directory.Delete(BaseDeploymentFolder, true);
                }
                Directory.CreateDirectory(BaseDeploymentFolder);
                // E.g. company CO, workflow Orders, version 000042, type "S":
                // /Standard/Company_CO/Workflows/Orders/000042/Orders, with "_Config.xml" and
                // ".xaml" appended below.
                string NewLocation = "/Company_" + CompanyCode + "/Workflows/" + WorkflowName + "/" + VersionPad + "/" + WorkflowName;
                if (WorkflowType == "S")
                {
                    NewLocation = "/Standard" + NewLocation;
                }
                else
                {
                    NewLocation = "/Customized" + NewLocation;
                }
                HostHelper.LogMessage("Copying Config...");
                string ConfigDeploymentLocation = BaseDeploymentFolder + WorkflowName + "_Config.xml";
                // QueryFileToClient writes the server file straight to the local path.
                MainBELMEVELInstance.QueryFileToClient("SWSQRY",
                    string.Format("<Query><Key><FileType>CF</FileType><FileName>{0}_Config.xml</FileName></Key></Query>",
                        NewLocation), ConfigDeploymentLocation);
                HostHelper.LogMessage("Copying xaml...");
                string XAMLDeploymentLocation = BaseDeploymentFolder + WorkflowName + ".xaml";
                MainBELMEVELInstance.QueryFileToClient("SWSQRY",
                    string.Format("<Query><Key><FileType>CF</FileType><FileName>{0}.xaml</FileName></Key></Query>",
                        NewLocation), XAMLDeploymentLocation);

                // The folder path without a file name, the base for dependency, template and image
                // names.
                NewLocation = "/Company_" + CompanyCode + "/Workflows/" + WorkflowName + "/" + VersionPad + "/";

                if (WorkflowType == "S")
                {
                    NewLocation = "/Standard" + NewLocation;
                }
                else
                {
                    NewLocation = "/Customized" + NewLocation;
                }

                var ConfigFile = new XmlDocument();
                ConfigFile.Load(ConfigDeploymentLocation);
                var DependencyNodeList = ConfigFile.SelectNodes("//WorkflowConfig/Dependencies/Dependency");
                HostHelper.LogMessage("Copying Dependencies...");
                foreach (XmlNode DependencyNode in DependencyNodeList)
                {
                    MainBELMEVELInstance.QueryFileToClient("SWSQRY", string.Format("<Query><Key><FileType>BN</FileType><FileName>{0}</FileName></Key></Query>", NewLocation + DependencyNode.InnerText), BaseDeploymentFolder + DependencyNode.InnerText);
                    // Only files ending ".DLL" in any case are opened as assemblies;
                    // GetAssemblyName throws for a DLL that is not a managed assembly.
                    if (DependencyNode.InnerText.ToUpper().EndsWith(".DLL") &&
                        AssemblyName.GetAssemblyName(BaseDeploymentFolder + DependencyNode.InnerText).FullName.
                            StartsWith("SA_BELMEVEL,"))
                    {
                        // 6.0 add trusted adapter check to increase flexibility
                        string QueryString =
                            string.Format(
                                "<Query><Key><FileType>PF</FileType><FileName>{0}</FileName></Key></Query>"
                                , CompanyCode);
                        // bool.Parse throws FormatException when the reply is neither "True" nor
                        // "False".
                        if (!bool.Parse(MainBELMEVELInstance.Query("SWSQRY", QueryString)))
                        {
                            throw new Exception("This workflow cannot be deployed without BELMEVEL Workflow Services Professional installed.");
                        }
                    }
                }
                HostHelper.LogMessage("Copying activity libraries...");
                var ActivityLibraryNodeList = ConfigFile.SelectNodes("//WorkflowConfig/ActivityLibraries/ActivityLibrary");
                foreach (XmlNode ActivityLibraryNode in ActivityLibraryNodeList)
                {
                    string ActivityLibraryName = ActivityLibraryNode.InnerText;
                    string ActivityLibraryLocation = string.Empty;
                    // Standard="True" takes the library from /Standard, any other value from the
                    // company's Customized tree; the path ends /Activities/<name>/<name>.dll.
                    if (ActivityLibraryNode.Attributes["Standard"].Value == "True")
                    {
                        ActivityLibraryLocation = "/Standard";
                    }
                    else
                    {
                        ActivityLibraryLocation = "/Customized/Company_" + CompanyCode;
                    }
                    ActivityLibraryLocation += "/Activities/" + ActivityLibraryName + "/" + ActivityLibraryName;

                    MainBELMEVELInstance.QueryFileToClient("SWSQRY", string.Format("<Query><Key><FileType>BN</FileType><FileName>{0}.dll</FileName></Key></Query>", ActivityLibraryLocation), BaseDeploymentFolder + ActivityLibraryName + ".dll");
                    if (AssemblyName.GetAssemblyName(BaseDeploymentFolder + ActivityLibraryName + ".dll").FullName.StartsWith("SA_BELMEVEL,"))
                    {
                        // 6.0 add trusted adapter check to increase flexibility
                        string QueryString =
                            string.Format(
                                "<Query><Key><FileType>PF</FileType><FileName>{0}</FileName></Key></Query>"
                                , CompanyCode);
                        if (!bool.Parse(MainBELMEVELInstance.Query("SWSQRY", QueryString)))
                        {
                            throw new Exception("This workflow cannot be deployed without BELMEVEL Workflow Services Professional installed.");
                        }
                    }
                }
                //email templates
                HostHelper.LogMessage("Copying email templates...");
                var EmailTemplateNodeList = ConfigFile.SelectNodes("//WorkflowConfig/EmailTemplates/EmailTemplate");
                foreach (XmlNode EmailTemplateNode in EmailTemplateNodeList)
                {
                    MainBELMEVELInstance.QueryFileToClient("SWSQRY", string.Format("<Query><Key><FileType>BN</FileType><FileName>{0}</FileName></Key></Query>", NewLocation + EmailTemplateNode.InnerText), BaseDeploymentFolder + EmailTemplateNode.InnerText);
                    //make sure we copy all images as well.
                    StreamReader sr = new StreamReader(BaseDeploymentFolder + EmailTemplateNode.InnerText);
                    string FileString = sr.ReadToEnd();
                    sr.Close();
                    // Each src value is appended both to the template's server folder and to the
                    // local folder.
                    foreach (string ImageFile in GetImagesToCopy(FileString))
                    {
                        MainBELMEVELInstance.QueryFileToClient("SWSQRY", string.Format("<Query><Key><FileType>BN</FileType><FileName>{0}</FileName></Key></Query>", NewLocation + ImageFile), BaseDeploymentFolder + ImageFile);
                    }
                }

                return ConfigFile;
            }
            catch (Exception ex)
            {
                HostHelper.LogMessage("CopyWorkflowToDeploy Error: " + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the version recorded in the tracking header of one instance, or null on any
        /// failure, after logging it with empty instance and company.
        /// </summary>
        internal static string GetCurrentWorkflowHeaderVersion(string ConnectionString, string WorkflowName, string KeyId)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand("dbo.GetTrackingHeaderVersion", myConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add(new SqlParameter("@WorkflowName", WorkflowName));
                myCommand.Parameters.Add(new SqlParameter("@KeyId", KeyId));
                return myCommand.ExecuteScalar() as string;
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("GetCurrentWorkflowHeaderVersion for Workflow '{0}' - '{1}'", WorkflowName, ex.Message), EventLogEntryType.Error, "", "");
                return null;
            }
            finally
            {
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Lists name-plus-version strings from dbo.GetPossibleErrorWorkflows without duplicates,
        /// e.g. "Orders" and "000042" give "Orders000042". On failure it logs and returns what was
        /// read so far, so safe mode then holds back fewer workflows.
        /// </summary>
        List<string> GetPossibleErrorWorkflows(string Instance, string CompanyCode)
        {
            SqlConnection myConnection = null;
            SqlDataReader Reader = null;
            List<string> ReturnList = new List<string>();
            try
            {
                string ConnectionString = HostHelper.BELMEVELInstances[Instance][CompanyCode].ConnectionString;
                myConnection = new SqlConnection(ConnectionString);
                myConnection.Open();
                Reader = new SqlCommand("dbo.GetPossibleErrorWorkflows", myConnection) { CommandType = CommandType.StoredProcedure }.ExecuteReader();
                while (Reader.Read())
                {
                    if (!ReturnList.Contains((Reader["WorkflowName"] as string) + Reader["Version"]))
                    {
                        ReturnList.Add((Reader["WorkflowName"] as string) + Reader["Version"]);
                    }
                }
                return ReturnList;
            }
            catch (Exception ex)
            {
                HostHelper.WriteEventLogMessage(string.Format("GetPossibleErrorWorkflows - '{0}'", ex.Message), EventLogEntryType.Error, Instance, CompanyCode);
                return ReturnList;
            }
            finally
            {
                if (Reader != null)
                {
                    Reader.Close();
                    Reader.Dispose();
                }
                if (myConnection != null)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    myConnection = null;
                }
            }
        }

        /// <summary>
        /// Service status values stored in the workflow Status columns; 100 to 103 are distinct
        /// from the 201-204 tracking codes used for instances.
        /// </summary>
        public enum WorkflowServiceStatus
        {
            Started = 100,
            Stopped = 101,
            Faulted = 102,
            SafeMode = 103
        }
    }
}
