using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace BELMEVELHostLibrary
{
    /// <summary>
    /// Result of a service call: SOAP sends it as a data contract, REST as the same XML behind a
    /// stylesheet link.
    /// </summary>
    [DataContract(Namespace = "http://BELMEVELWorkflowServices")]
    [KnownType(typeof(BELMEVELListOutput))]
    public class BELMEVELOutput
    {
        [DataMember]
        public bool IsError { get; set; }

        [DataMember]
        public string Message { get; set; }

        protected virtual string TransformName
        {
            get { return "BELMEVELOutputTransform.xsl"; }
        }

        /// <summary>
        /// RestAddressLevel is the number of path segments below Rest/, so the link climbs back to
        /// the stylesheet route.
        /// </summary>
        public Stream ToStream(int RestAddressLevel)
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) }))
            {
                string href = string.Concat(Enumerable.Repeat("../", RestAddressLevel)) + TransformName;
                writer.WriteProcessingInstruction("xml-stylesheet", string.Format("type='text/xsl' href='{0}' ", href));
                new DataContractSerializer(GetType()).WriteObject(writer, this);
            }
            stream.Position = 0;
            return stream;
        }
    }

    [DataContract(Namespace = "http://BELMEVELWorkflowServices")]
    public class BELMEVELListOutput : BELMEVELOutput
    {
        private List<string> listOutput;

        [DataMember]
        public List<string> ListOutput
        {
            get { return listOutput ?? (listOutput = new List<string>()); }
            set { listOutput = value; }
        }

        protected override string TransformName
        {
            get { return "BELMEVELListOutputTransform.xsl"; }
        }
    }
}
