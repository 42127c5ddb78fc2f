namespace WelreVia
{
    /// <summary>
    /// One deployed workflow version as the company database records it.
    /// </summary>
    public class WorkflowServiceInfo
    {
        public string WorkflowName { get; set; }
        public string WorkflowVersion { get; set; }
        public string BaseAddress { get; set; }
        public string ContractName { get; set; }
        public string Source { get; set; }
        public string BriefDescription { get; set; }
        public string KeyIdDescription { get; set; }
        public int Status { get; set; }
    }
}
