/*
 * Declares the two WCF contracts through which clients drive a workflow host. Clients use them to
 * create, start, stop and remove workflow definitions, send messages to workflow operations, query
 * instances, their current activity, variables and tracking data, and read host-level details. The
 * SOAP interface and the REST interface carry mostly the same operations with the same Action
 * strings and parameter names. Most calls carry Instance, and usually CompanyCode, to name their
 * target. The REST interface adds query-string alias routes, a stylesheet route and an image route
 * that have no SOAP counterpart.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using BELMEVELHostLibrary;
using System.ServiceModel.Activities;

namespace WelreVia
{
    /// <summary>
    /// SOAP face of the host. Dispatch is by the Action string on each operation, so those strings
    /// must stay unique within this contract and must not be renamed without updating clients. Most
    /// calls return a BELMEVELOutput. The few that return Stream hand back their payload as raw
    /// bytes rather than through the data contract.
    /// </summary>
    [ServiceContract(Namespace = "http://BELMEVELWorkflowServices")]
    public interface ISYSPROWorkflowService
    {
        /// <summary>
        /// Every input is a string, including Version and WorkflowType, so the contract imposes no
        /// format on them and any text reaches the service.
        /// </summary>
        [OperationContract(Action = "CreateNewWorkflow")]
        BELMEVELOutput CreateNewWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode,string WorkflowType);
        
        /// <summary>
        /// Unlike most operations here it has no CompanyCode parameter, so Instance alone names its
        /// scope.
        /// </summary>
        [OperationContract(Action = "StartAllWorkflows")]
        BELMEVELOutput StartAllWorkflows(string Instance);

        /// <summary>
        /// The known type lets the serializer send a BELMEVELListOutput where the declared return
        /// type is BELMEVELOutput. Without it, returning the list form would fail serialization.
        /// </summary>
        [OperationContract(Action = "GetAllWorkflows")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetAllWorkflows(string Instance,string CompanyCode);

        /// <summary>
        /// GetWorkflowsOperations is keyed by instance and company only, while
        /// GetWorkflowOperations below also takes a WorkflowName. Their Action strings differ by a
        /// single letter, so a client that drops or adds that letter selects the other operation or
        /// none.
        /// </summary>
        [OperationContract(Action = "GetWorkflowsOperations")]
        BELMEVELOutput GetWorkflowsOperations(string Instance, string CompanyCode);

        /// <summary>
        /// Scoped by Instance and CompanyCode alone, with no WorkflowName or Version, unlike
        /// StopWorkflow.
        /// </summary>
        [OperationContract(Action = "RemoveAllWorkflows")]
        BELMEVELOutput RemoveAllWorkflows(string Instance, string CompanyCode);

        /// <summary>
        /// Declares the list known type like GetAllWorkflows, so its reply may also travel as a
        /// BELMEVELListOutput.
        /// </summary>
        [OperationContract(Action = "GetWorkflowOperations")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode);

        /// <summary>
        /// WaitReply and InputXml are plain strings in both contracts, so the contract does not
        /// interpret their values. On the REST route, ContractName is exposed as the query variable
        /// Contract and InputXml as Parameters.
        /// </summary>
        [OperationContract(Action = "SendMessage")]
        BELMEVELOutput SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply);

        /// <summary>
        /// Same two scoping inputs as RemoveAllWorkflows, but the REST form moves CompanyCode into
        /// the query string.
        /// </summary>
        [OperationContract(Action = "LoadAllCompanyDetails")]
        BELMEVELOutput LoadAllCompanyDetails(string Instance, string CompanyCode);

        /// <summary>
        /// Takes no arguments; as its known type shows, the reply may be a BELMEVELListOutput.
        /// </summary>
        [OperationContract(Action = "GetAvailableInstances")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetAvailableInstances();

        /// <summary>
        /// No inputs, like GetVersion, GetBELMEVELConnectionSettings and CallGC, so the call is not
        /// scoped to any instance.
        /// </summary>
        [OperationContract(Action = "GetRestBaseAddress")]
        BELMEVELOutput GetRestBaseAddress();

        /// <summary>
        /// CreateFolder is the only non-string parameter in either contract. Over SOAP it arrives
        /// as an XML boolean; on the REST route it is parsed from the query string.
        /// </summary>
        [OperationContract(Action = "ValidateDirectoryExists")]
        BELMEVELOutput ValidateDirectoryExists(string FullDirectoryPath,bool CreateFolder);

        /// <summary>
        /// SMTP host, port, credentials and the SSL flag are all strings, so the contract checks
        /// neither the port number nor the flag. The REST twin lists CompanyCode after Password
        /// rather than after MessageType; that does not move values, because the template binds
        /// them by name.
        /// </summary>
        [OperationContract(Action = "SendTemplatedEmail")]
        BELMEVELOutput SendTemplatedEmail(string ToAddresses, string FromAddress, string SmtpHost, string SmtpPort,
            string Instance, string MessageType, string CompanyCode, string Username, string Password, string SSLEnabled);


        /// <summary>
        /// Replaces the SMTP host and port with an Exchange address and domain, and takes the
        /// version and certificate-validation settings as strings. Unlike SendTemplatedEmail, it
        /// has no MessageType parameter.
        /// </summary>
        [OperationContract(Action = "SendTemplatedEmailExchange")]
        BELMEVELOutput SendTemplatedEmailExchange(string ToAddresses, string FromAddress, string ExchangeAddress, string ExchangeDomain,
            string Instance,string CompanyCode, string ExchangeUsername, string ExchangePassword, string ExchangeVersion, string ExchangeValidateCertificate);

        /// <summary>
        /// Narrows GetWorkflowOperations to one operation by adding OperationName; the reply may
        /// take the list form.
        /// </summary>
        [OperationContract(Action = "GetWorkflowOperationParameters")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode);

        /// <summary>
        /// StopWorkflow and ForceStopWorkflow take the same four inputs. Over SOAP only the Action
        /// string decides which stop runs, so clients must send it exactly.
        /// </summary>
        [OperationContract(Action = "StopWorkflow")]
        BELMEVELOutput StopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode);


        /// <summary>
        /// Identical signature to StopWorkflow. It is told apart by Action over SOAP and by the
        /// final path segment over REST.
        /// </summary>
        [OperationContract(Action = "ForceStopWorkflow")]
        BELMEVELOutput ForceStopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode);

        /// <summary>
        /// Takes Instance only, the same scope as StartAllWorkflows.
        /// </summary>
        [OperationContract(Action = "StopAllWorkflows")]
        BELMEVELOutput StopAllWorkflows(string Instance);


        /// <summary>
        /// KeyId selects one instance of the named workflow. Because it is a string, any identifier
        /// format passes through the contract unchanged.
        /// </summary>
        [OperationContract(Action = "GetCurrentState")]
        BELMEVELOutput GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// CurrentActivity, CurrentActivityStatus, GetWorkflowVariable and GetWorkflowTrackingXml
        /// return streams rather than BELMEVELOutput. In the REST contract the first three are
        /// declared as text/plain and the tracking data as text/xml.
        /// </summary>
        [OperationContract(Action = "CurrentActivity")]
        System.IO.Stream CurrentActivity(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Takes the same four inputs as CurrentActivity and differs from it only by Action, so one
        /// KeyId serves both queries.
        /// </summary>
        [OperationContract(Action = "CurrentActivityStatus")]
        System.IO.Stream CurrentActivityStatus(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        

        /// <summary>
        /// InstanceAction and Operator are free strings. Over REST, InstanceAction comes from the
        /// segment after the literal CallAction, and Operator is a query variable that may arrive
        /// null.
        /// </summary>
        [OperationContract(Action = "ResumeWorkflow")]
        BELMEVELOutput ResumeWorkflow(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator);

        /// <summary>
        /// No inputs. Unlike the REST form, which writes a stream, it replies with a
        /// BELMEVELOutput.
        /// </summary>
        [OperationContract(Action = "GetVersion")]
        BELMEVELOutput GetVersion();

        /// <summary>
        /// CurrentStatus is a string. On REST it is a query variable, so leaving it out yields null
        /// rather than a routing failure.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstances")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowInstances(string Instance, string CompanyCode, string WorkflowName, string CurrentStatus);

        /// <summary>
        /// Host-level call with no inputs, reachable over both contracts.
        /// </summary>
        [OperationContract(Action = "GetBELMEVELConnectionSettings")]
        BELMEVELOutput GetBELMEVELConnectionSettings();

        /// <summary>
        /// VariableName picks one variable of the instance named by KeyId, and the value comes back
        /// as a stream.
        /// </summary>
        [OperationContract(Action = "GetWorkflowVariable")]
        System.IO.Stream GetWorkflowVariable(string Instance, string WorkflowName, string KeyId, string VariableName, string CompanyCode);

        /// <summary>
        /// Takes nothing and is not scoped to an instance or company.
        /// </summary>
        [OperationContract(Action = "CallGC")]
        BELMEVELOutput CallGC();

        /// <summary>
        /// Takes the same instance coordinates as CurrentActivity. REST reaches it only through a
        /// KeyId query variable, with no path-segment form.
        /// </summary>
        [OperationContract(Action = "GetWorkflowTrackingXml")]
        System.IO.Stream GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Returns a stream, so the answer reaches the client as plain content rather than as a
        /// BELMEVELOutput.
        /// </summary>
        [OperationContract(Action = "CanCallOperation")]
        System.IO.Stream CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid,string Operator,string RoleId,string Secured);

        /// <summary>
        /// The CurrentActivity parameter is a string input that happens to share its name with the
        /// CurrentActivity operation; the contract does not link the two.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstanceInCurrentActivity")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status);


        /// <summary>
        /// The parameter order is Instance, CompanyCode, WorkflowName, KeyId, unlike
        /// GetCurrentState's Instance, WorkflowName, KeyId, CompanyCode. Clients building requests
        /// by hand must follow each signature rather than a common pattern.
        /// </summary>
        [OperationContract(Action = "GetLatestTrackingDetailVariables")]
        BELMEVELOutput GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId);

        /// <summary>
        /// Filter and VariablesIncluded are strings. The result is a stream, whereas
        /// GetWorkflowInstances returns a BELMEVELOutput.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstancesXml")]
        System.IO.Stream GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded); 
    }


    /// <summary>
    /// REST face of the same host. Every operation is an HTTP GET, so all inputs travel in the path
    /// or the query string and are bound to parameters by name, not by position. A query variable
    /// the caller leaves out arrives as null for string parameters. Results are returned as raw
    /// streams rather than serialized BELMEVELOutput objects.
    /// </summary>
    [ServiceContract(Namespace = "http://BELMEVELWorkflowServicesRest")]
    public interface ISYSPROWorkflowServiceRest
    {
        /// <summary>
        /// WebGet restricts the route to HTTP GET, so creating a workflow is done with a GET.
        /// Instance and CompanyCode come from path segments, while the other three inputs come from
        /// the query. For example, MyInst/C1/CreateNewWorkflow?WorkflowName=Flow binds Version and
        /// WorkflowType to null.
        /// </summary>
        [OperationContract(Action = "CreateNewWorkflow")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/CreateNewWorkflow?WorkflowName={WorkflowName}&Version={Version}&WorkflowType={WorkflowType}",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream CreateNewWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode,string WorkflowType);

        /// <summary>
        /// With a Stream return and Bare body style, the bytes the method writes form the whole
        /// response body; ResponseFormat Xml does not wrap or reformat them.
        /// </summary>
        [OperationContract(Action = "StartAllWorkflows")]
        [WebGet(UriTemplate = "{Instance}/StartAllWorkflows",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream StartAllWorkflows(string Instance);

        /// <summary>
        /// Both leading segments are required: MyInst/C1/GetAllWorkflows matches, but
        /// MyInst/GetAllWorkflows matches no two-segment template in this contract.
        /// </summary>
        [OperationContract(Action = "GetAllWorkflows")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/GetAllWorkflows",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        System.IO.Stream GetAllWorkflows(string Instance, string CompanyCode);

        /// <summary>
        /// Same path shape as GetAllWorkflows; only the literal last segment tells the two apart.
        /// </summary>
        [OperationContract(Action = "GetWorkflowsOperations")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/GetWorkflowsOperations",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetWorkflowsOperations(string Instance, string CompanyCode);

        /// <summary>
        /// Shares the Instance/CompanyCode/literal shape with GetAllWorkflows, and the literal
        /// third segment is all that separates them.
        /// </summary>
        [OperationContract(Action = "RemoveAllWorkflows")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/RemoveAllWorkflows",
           ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream RemoveAllWorkflows(string Instance, string CompanyCode);

        /// <summary>
        /// WorkflowName is a path segment, so a name containing a slash or other reserved character
        /// must be percent-encoded by the caller. Otherwise it splits into extra segments and
        /// misses this template.
        /// </summary>
        [OperationContract(Action = "GetWorkflowOperations")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetWorkflowOperations",
           ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        System.IO.Stream GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode);

        /// <summary>
        /// InputXml travels in the Parameters query variable, so the caller must percent-encode it,
        /// because an unescaped ampersand inside the XML ends the value early. For example,
        /// Parameters=&lt;a&gt;1&amp;2&lt;/a&gt; binds only &lt;a&gt;1 to InputXml. WCF decodes
        /// escaped values before binding them to parameters.
        /// </summary>
        [OperationContract(Action = "SendMessage")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{OperationName}?WaitReply={WaitReply}&Contract={ContractName}&Parameters={InputXml}",
           ResponseFormat = WebMessageFormat.Xml, RequestFormat = WebMessageFormat.Xml,BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply);

        /// <summary>
        /// Unlike most routes, CompanyCode is a query variable here, so
        /// MyInst/LoadAllCompanyDetails with no query binds CompanyCode to null.
        /// </summary>
        [OperationContract(Action = "LoadAllCompanyDetails")]
        [WebGet(UriTemplate = "{Instance}/LoadAllCompanyDetails?CompanyCode={CompanyCode}",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream LoadAllCompanyDetails(string Instance, string CompanyCode);

        /// <summary>
        /// One literal segment and no inputs. The other one-segment templates are host-level
        /// literals and {XslName}.xsl, which needs the .xsl suffix, so none of these collide.
        /// </summary>
        [OperationContract(Action = "GetAvailableInstances")]
        [WebGet(UriTemplate = "GetAvailableInstances",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        System.IO.Stream GetAvailableInstances();

        /// <summary>
        /// Returns a stream, while the SOAP form of the same Action returns a BELMEVELOutput.
        /// </summary>
        [OperationContract(Action = "GetRestBaseAddress")]
        [WebGet(UriTemplate = "GetRestBaseAddress",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetRestBaseAddress();

        /// <summary>
        /// CreateFolder is a bool converted from the query string, so CreateFolder=true binds true.
        /// A value that is not a boolean fails the request before the method runs, and leaving it
        /// out gives false.
        /// </summary>
        [OperationContract(Action = "ValidateDirectoryExists")]
        [WebGet(UriTemplate = "ValidateDirectoryExists?FullDirectoryPath={FullDirectoryPath}&CreateFolder={CreateFolder}",
              ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream ValidateDirectoryExists(string FullDirectoryPath,bool CreateFolder);

        /// <summary>
        /// Every SMTP setting, including Username and Password, is a query variable, so each
        /// arrives URL-decoded and any omitted one is null.
        /// </summary>
        [OperationContract(Action = "SendTemplatedEmail")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/SendTemplatedEmail?ToAddresses={ToAddresses}&FromAddress={FromAddress}&SmtpHost={SmtpHost}&SmtpPort={SmtpPort}&MessageType={MessageType}&Username={Username}&Password={Password}&SSLEnabled={SSLEnabled}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream SendTemplatedEmail(string ToAddresses, string FromAddress, string SmtpHost, string SmtpPort,
            string Instance, string MessageType, string Username, string Password,string CompanyCode,string SSLEnabled);


        /// <summary>
        /// Exchange settings, credentials and the certificate flag all arrive as query strings.
        /// ExchangeVersion and ExchangeValidateCertificate stay strings, so no conversion happens
        /// during binding.
        /// </summary>
        [OperationContract(Action = "SendTemplatedEmail")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/SendTemplatedEmailExchange?ToAddresses={ToAddresses}&FromAddress={FromAddress}&ExchangeAddress={ExchangeAddress}&ExchangeDomain={ExchangeDomain}&ExchangeUsername={ExchangeUsername}&ExchangePassword={ExchangePassword}&ExchangeVersion={ExchangeVersion}&ExchangeValidateCertificate={ExchangeValidateCertificate}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream SendTemplatedEmailExchange(string ToAddresses, string FromAddress, string ExchangeAddress, string ExchangeDomain,
            string Instance,string CompanyCode, string ExchangeUsername, string ExchangePassword, string ExchangeVersion, string ExchangeValidateCertificate);

        /// <summary>
        /// Five segments with the literal GetParameters last. OperationName sits in the fourth
        /// segment, so it needs the same percent-encoding care as WorkflowName.
        /// </summary>
        [OperationContract(Action = "GetWorkflowOperationParameters")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{OperationName}/GetParameters",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
    
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        System.IO.Stream GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode);

        /// <summary>
        /// Version is a path segment, so a value like 1.0 matches as is, but a version containing a
        /// slash must be encoded.
        /// </summary>
        [OperationContract(Action = "StopWorkflow")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{Version}/StopWorkflow",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream StopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode);


        /// <summary>
        /// Same five-segment shape as StopWorkflow; the literal last segment alone selects the
        /// forced stop.
        /// </summary>
        [OperationContract(Action = "ForceStopWorkflow")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{Version}/ForceStopWorkflow",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream ForceStopWorkflow(string Instance, string WorkflowName, string Version, string CompanyCode);

        /// <summary>
        /// Takes Instance only and has two segments, the same shape as StartAllWorkflows.
        /// </summary>
        [OperationContract(Action = "StopAllWorkflows")]
        [WebGet(UriTemplate = "{Instance}/StopAllWorkflows",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream StopAllWorkflows(string Instance);

        /// <summary>
        /// Path form that takes KeyId as the fourth segment; GetCurrentStateParams offers the same
        /// call with KeyId in the query.
        /// </summary>
        [OperationContract(Action = "GetCurrentState")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{KeyId}/GetCurrentState",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode);


        /// <summary>
        /// Alias of GetCurrentState with KeyId in the query string, declaring the same Action. REST
        /// requests are dispatched by URI template and HTTP method, so the two routes still reach
        /// separate methods. Here a missing KeyId binds null, whereas the path form cannot match
        /// without one.
        /// </summary>
        [OperationContract(Action = "GetCurrentState")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetCurrentState?KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetCurrentStateParams(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Declared text/plain rather than text/xml, with KeyId taken from the fourth path segment.
        /// </summary>
        [OperationContract(Action = "CurrentActivity")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{KeyId}/CurrentActivity",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream CurrentActivity(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Query-string alias of CurrentActivity. Its literal segment is GetCurrentActivity, not
        /// CurrentActivity, and its path is one segment shorter.
        /// </summary>
        [OperationContract(Action = "CurrentActivity")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetCurrentActivity?KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream CurrentActivityParams(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Path form with KeyId in the fourth segment, declared text/plain like CurrentActivity.
        /// </summary>
        [OperationContract(Action = "CurrentActivityStatus")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{KeyId}/CurrentActivityStatus",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream CurrentActivityStatus(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Query alias of CurrentActivityStatus; omitting KeyId binds null instead of failing to
        /// match.
        /// </summary>
        [OperationContract(Action = "CurrentActivityStatus")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetCurrentActivityStatus?KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream CurrentActivityStatusParams(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Six segments, with InstanceAction after the literal CallAction and Operator from the
        /// query. For example, MyInst/C1/Flow/42/CallAction/Approve?Operator=op1 binds KeyId 42 and
        /// InstanceAction Approve.
        /// </summary>
        [OperationContract(Action = "ResumeWorkflow")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{KeyId}/CallAction/{InstanceAction}?Operator={Operator}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        System.IO.Stream ResumeWorkflow(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator);

        /// <summary>
        /// Query alias of ResumeWorkflow with five segments. KeyId and Operator both come from the
        /// query, so either may arrive null.
        /// </summary>
        [OperationContract(Action = "ResumeWorkflow")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/CallAction/{InstanceAction}?KeyId={KeyId}&Operator={Operator}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        System.IO.Stream ResumeWorkflowParams(string Instance, string WorkflowName, string KeyId, string CompanyCode, string InstanceAction, string Operator);

        /// <summary>
        /// Because the result is a stream, whatever the method writes is the whole body; the SOAP
        /// GetVersion returns a BELMEVELOutput instead.
        /// </summary>
        [OperationContract(Action = "GetVersion")]
        [WebGet(UriTemplate = "GetVersion",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetVersion();

        /// <summary>
        /// The literal segment is GetInstances, not GetWorkflowInstances. CurrentStatus is the only
        /// query variable and may be omitted.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstances")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetInstances?CurrentStatus={CurrentStatus}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        [ServiceKnownType(typeof(BELMEVELListOutput))]
        System.IO.Stream GetWorkflowInstances(string Instance, string CompanyCode, string WorkflowName, string CurrentStatus);


        /// <summary>
        /// Host-level route: one literal segment and no inputs.
        /// </summary>
        [OperationContract(Action = "GetBELMEVELConnectionSettings")]
        [WebGet(UriTemplate = "GetBELMEVELConnectionSettings",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetBELMEVELConnectionSettings();

        /// <summary>
        /// VariableName is the fifth path segment, after the literal Variables, so a variable name
        /// containing a slash must be encoded.
        /// </summary>
        [OperationContract(Action = "GetWorkflowVariable")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{KeyId}/Variables/{VariableName}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream GetWorkflowVariable(string Instance, string WorkflowName, string KeyId, string VariableName,string CompanyCode);

        /// <summary>
        /// Query alias of GetWorkflowVariable; VariableName and KeyId may each be omitted and then
        /// arrive null.
        /// </summary>
        [OperationContract(Action = "GetWorkflowVariable")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetWorkflowVariable?VariableName={VariableName}&KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/plain")]
        
        System.IO.Stream GetWorkflowVariableParams(string Instance, string WorkflowName, string KeyId, string VariableName,string CompanyCode);

        /// <summary>
        /// A plain GET with no inputs, so any fetch of this URL invokes the operation.
        /// </summary>
        [OperationContract(Action = "CallGC")]
        [WebGet(UriTemplate = "CallGC",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream CallGC();

        /// <summary>
        /// Compound segment: the template matches any single segment ending in .xsl and binds the
        /// text before the suffix, so theme.xsl binds XslName to theme. This route has no SOAP
        /// counterpart.
        /// </summary>
        [OperationContract(Action = "GetBELMEVELOutputXsl")]
        [WebGet(UriTemplate = "{XslName}.xsl",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetBELMEVELOutputXsl(string XslName);


        /// <summary>
        /// Two segments with the literal Images first, and ImageName taking the whole second
        /// segment, so Images/logo.jpg binds logo.jpg. The route is declared image/jpeg whatever
        /// the name.
        /// </summary>
        [OperationContract(Action = "GetImage")]
        [WebGet(UriTemplate = "Images/{ImageName}",
                 ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("image/jpeg")]
        
        System.IO.Stream GetImage(string ImageName);

        /// <summary>
        /// Tracking data is reachable only through this query form; omitting KeyId binds null.
        /// </summary>
        [OperationContract(Action = "GetWorkflowTrackingXml")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/TrackingXml?KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        
        System.IO.Stream GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode);


        /// <summary>
        /// Four path segments followed by the literal CanCallOperation, with ENetGuid, Operator,
        /// RoleId and Secured as optional query strings. Secured stays a string, so no boolean
        /// parsing happens during binding.
        /// </summary>
        [OperationContract(Action = "CanCallOperation")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/{OperationName}/CanCallOperation?ENetGuid={ENetGuid}&Operator={Operator}&RoleId={RoleId}&Secured={Secured}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]

        [ContentType("text/plain")]
        
        System.IO.Stream CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode,
            string ENetGuid,string Operator,string RoleId,string Secured);

        /// <summary>
        /// CurrentActivity and Status both come from the query; either may be omitted and then
        /// arrives null.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstanceInCurrentActivity")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetInstancesInActivity?CurrentActivity={CurrentActivity}&Status={Status}",
                ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        System.IO.Stream GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status);

        /// <summary>
        /// The route word is GetAllVariables, while the method and Action are named
        /// GetLatestTrackingDetailVariables, so clients must use the route word in URLs.
        /// </summary>
        [OperationContract(Action = "GetLatestTrackingDetailVariables")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/GetAllVariables?KeyId={KeyId}",
             ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        System.IO.Stream  GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId);

        /// <summary>
        /// Filter is a query value, so a filter expression containing an ampersand, equals sign or
        /// hash must be percent-encoded, as with SendMessage's Parameters.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstancesXml")]
        [WebGet(UriTemplate = "{Instance}/{CompanyCode}/{WorkflowName}/QueryInstances?Filter={Filter}&VariablesIncluded={VariablesIncluded}",
         ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [ContentType("text/xml")]
        System.IO.Stream GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode,string Filter,string VariablesIncluded);   
    }
}
