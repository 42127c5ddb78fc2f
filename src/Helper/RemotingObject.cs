/*
 * Holds an AppDomain together with an ObjectHandle; it is the value type of
 * CompanyInfo.HostedWorkflows.
 */
using System;
using System.Runtime.Remoting;


namespace WelreVia.Helper
{
    public class RemotingObject
    {
        public AppDomain ObjectDomain
        {
            get;
            set;
        }

        public ObjectHandle Handle
        {
            get;
            set;
        }
    }
}
