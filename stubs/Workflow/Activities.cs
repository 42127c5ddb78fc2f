// STAND-IN for Windows Workflow Foundation 4 (System.Activities and System.ServiceModel.Activities
// do not exist under Mono, and net.pipe does not work there). It holds only the members that
// WelreVia and WelreViaWrapper call, and runs no workflow logic: ActivityXamlServices.Load reads
// the activity tree of a XAML file (Receive activities with their parameters, containers around
// them), WorkflowInvoker runs a Sequence of Send and ReceiveReply, and WorkflowServiceHost (in
// ServiceModelActivities.cs) answers each Receive with the content it got.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel.Activities;
using System.Xml.Linq;

namespace System.Activities
{
    public class Activity
    {
        protected internal Func<Activity> Implementation { get; set; }

        internal Collection<Activity> Children { get; } = new Collection<Activity>();
    }

    public class Activity<TResult> : Activity
    {
    }

    public class Location<T>
    {
    }

    public class InArgument
    {
        internal object Value { get; set; }
    }

    public class InArgument<T> : InArgument
    {
        public InArgument(T constValue)
        {
            Value = constValue;
        }
    }

    public class OutArgument
    {
        internal string ArgumentName { get; set; }
    }

    public class OutArgument<T> : OutArgument
    {
        public OutArgument()
        {
        }

        public OutArgument(Activity<Location<T>> expression)
        {
            Expressions.ArgumentReference<T> reference = expression as Expressions.ArgumentReference<T>;
            ArgumentName = reference == null ? null : reference.ArgumentName;
        }
    }

    public static class WorkflowInspectionServices
    {
        public static IEnumerable<Activity> GetActivities(Activity activity)
        {
            return activity.Children;
        }
    }

    /// <summary>
    /// Runs the implementation of the activity: each Send posts its content to the endpoint at
    /// its address, and a ReceiveReply puts that answer into the argument it names. The outputs
    /// are the OutArgument properties of the activity.
    /// </summary>
    public static class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            Dictionary<string, object> outputs = workflow.GetType().GetProperties()
                .Where(p => typeof(OutArgument).IsAssignableFrom(p.PropertyType)).ToDictionary(p => p.Name, p => (object)null);
            Activity body = workflow.Implementation == null ? workflow : workflow.Implementation();
            Dictionary<Send, string> replies = new Dictionary<Send, string>();
            foreach (Activity step in body.Children)
            {
                Send send = step as Send;
                ReceiveReply reply = step as ReceiveReply;
                if (send != null)
                {
                    replies[send] = PipeEndpoint.Connect(send.Endpoint.AddressUri.ToString())
                        .Receive(send.OperationName, (string)send.Content.Message.Value);
                }
                else if (reply != null && reply.Content.Message.ArgumentName != null)
                {
                    outputs[reply.Content.Message.ArgumentName] = replies[reply.Request];
                }
            }
            return outputs;
        }
    }
}

namespace System.Activities.Expressions
{
    public class ArgumentReference<T> : Activity<Location<T>>
    {
        public ArgumentReference(string argumentName)
        {
            ArgumentName = argumentName;
        }

        public string ArgumentName { get; set; }
    }
}

namespace System.Activities.Statements
{
    public class Sequence : Activity
    {
        public Collection<Activity> Activities
        {
            get { return Children; }
        }
    }
}

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        /// <summary>
        /// Every element of the file that is an activity becomes one: Receive with its
        /// OperationName, ServiceContractName ("{namespace}Name") and ReceiveParametersContent
        /// keys; any other activity element a container of the activities inside it. Property
        /// elements ("Type.Property") and arguments are passed through.
        /// </summary>
        public static Activity Load(string fileName)
        {
            return Build(XDocument.Load(fileName).Root);
        }

        private static Activity Build(XElement element)
        {
            if (element.Name.LocalName == "Receive")
            {
                XElement parameters = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "ReceiveParametersContent");
                return new Receive
                {
                    OperationName = (string)element.Attribute("OperationName"),
                    ServiceContractName = XName.Get((string)element.Attribute("ServiceContractName")),
                    Content = parameters == null ? null : new ReceiveParametersContent(parameters.Elements().Select(
                        e => (string)e.Attributes().First(a => a.Name.LocalName == "Key")).ToDictionary(k => k, k => (OutArgument)new OutArgument<object>()))
                };
            }
            Activity activity = new Activity();
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName.Contains("."))
                {
                    foreach (XElement grandChild in child.Elements())
                        activity.Children.Add(Build(grandChild));
                }
                else
                {
                    activity.Children.Add(Build(child));
                }
            }
            return activity;
        }
    }
}
