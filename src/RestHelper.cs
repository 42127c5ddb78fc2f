/*
 * Defines two WCF behaviours applied as attributes. ContentTypeAttribute wraps an operation's
 * dispatch formatter so that each reply carries a fixed Content-Type header.
 * ErrorHandlerBehaviorAttribute registers itself as the error handler on every channel dispatcher
 * of a service. It logs each exception, writes most of them to the event log, and hands fault
 * creation to HostHelper.PromoteException. The service type it needs for faults is captured when
 * the service host applies dispatch behaviours, before any request is handled.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using WelreVia.Helper;

namespace WelreVia
{
    public class ContentTypeAttribute : Attribute, IOperationBehavior
    {
        public ContentTypeAttribute(string contentType)
        {
            this.ContentType = contentType;
        }

        public string ContentType { get; set; }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The existing formatter is kept inside the wrapper, so request parsing and body
            // serialisation are unchanged; only the response header is added.
            dispatchOperation.Formatter = new ContentTypeMessageFormatter(dispatchOperation.Formatter, this.ContentType);
            dispatchOperation.AutoDisposeParameters = true;
        }

        public void Validate(OperationDescription operationDescription)
        {
        }
    }

    public class ContentTypeMessageFormatter : IDispatchMessageFormatter
    {
        private IDispatchMessageFormatter formatter;
        private string contentType;

        public ContentTypeMessageFormatter(IDispatchMessageFormatter formatter, string contentType)
        {
            this.formatter = formatter;
            this.contentType = contentType;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            this.formatter.DeserializeRequest(message, parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            // A null or empty content type leaves the response header as the inner formatter and
            // host set it.
            if (!string.IsNullOrEmpty(this.contentType))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = this.contentType;
            }
            return this.formatter.SerializeReply(messageVersion, parameters, result);
        }
    }

    /// <summary>
    /// Applied to a service class; the same attribute instance serves as both the service behaviour
    /// and the error handler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ErrorHandlerBehaviorAttribute : Attribute, IErrorHandler, IServiceBehavior
    {
        protected Type ServiceType { get; set; }
        private string ServiceName = string.Empty;
        private string Instance = string.Empty;
        private string CompanyCode = string.Empty;

        public ErrorHandlerBehaviorAttribute(string serviceName, string instance, string companyCode)
        {
            this.ServiceName = serviceName;
            this.Instance = instance;
            this.CompanyCode = companyCode;
        }

        /// <summary>
        /// Every exception is written with LogMessage. The event log is skipped for faults about an
        /// empty To address and for timeouts. All branches return false, so WCF treats the error as
        /// unhandled and applies its default handling.
        /// </summary>
        public bool HandleError(Exception error)
        {
            HostHelper.LogMessage(String.Format("Exception thrown for Workflow '{0}' [CompanyCode: {2}; Instance: {3}] - '{1}'", this.ServiceName, error.ToString(), this.CompanyCode, this.Instance));
            if (!error.ToString().Contains("System.ServiceModel.FaultException: The message with To '' cannot be processed at the receiver"))
            {
                if (!error.Message.Contains("The operation did not complete within the allotted timeout")) 
                {
                    HostHelper.WriteEventLogMessage(String.Format("Exception thrown for Workflow '{0}' - '{1}'", this.ServiceName, error.Message), System.Diagnostics.EventLogEntryType.Error, this.Instance, this.CompanyCode);
                    return false;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// ServiceType is null until ApplyDispatchBehavior has run, which WCF does while opening
        /// the host, before faults can occur.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            HostHelper.PromoteException(ServiceType, error, version, ref fault);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            this.ServiceType = serviceDescription.ServiceType;
            // One instance is added to every dispatcher, so errors on any endpoint of the service
            // reach the same handler and share its service name, instance and company code.
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
