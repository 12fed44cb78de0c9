using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Xml.Serialization;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Container for information abot an AD Controller or AD Domain.
    /// </summary>
    public class ADControllerInfo
    {
        /// <summary>
        /// The default constructor sets this to an empty string, while the four-argument
        /// constructor keeps whatever it is passed, including null.
        /// </summary>
        private string controllerName;
        /// <summary>
        /// Null and empty here are two separate cases for the constructor: it passes null through
        /// unchanged, and the default constructor gives an empty string.
        /// </summary>
        private string controllerDNS;
        /// <summary>
        /// No constructor sets this, so it stays null until the property setter assigns it, even
        /// though its documentation calls it empty when unknown.
        /// </summary>
        private string controllerDN;
        private SecurityIdentifier controllerSid;
        private List<RegistrarEndpointInfo> controllerRegistrarInfo = new List<RegistrarEndpointInfo>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ADControllerInfo()
            : this("", "", null, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inControllerName">NetBIOS name of the controller or domain. Empty String if unknown.</param>
        /// <param name="inControllerDNS">DNS name of the controller or domain. If the value is null then the DNS
        /// name will be derived from the .Net Domain in which the current process is running. If other
        /// services need to use the same .Net Domain, the AppDomain initialisation should be done before 
        /// invoking one of the ADSupport.CreateProvider() functions.</param>
        /// <param name="inControllerSid">Security ID of the controller. null if the Security ID is unknown.</param>
        /// <param name="registrarInfo">If non-null this supplies information about a Service Connection Point. If
        /// non-null then the method RetrieveScpInformation should not be invoked on the associated instance of IADSupportProvider.
        /// If not supplied then information about a Service Connection Point may be retrieved by invoking
        /// RetrieveScpInformation</param>
        public ADControllerInfo(string inControllerName, string inControllerDNS, SecurityIdentifier inControllerSid, IList<RegistrarEndpointInfo> registrarInfo)
        {
            // Stores the arguments as given, with no checks, so null or empty names and a null SID
            // pass straight through to the properties.
            controllerName = inControllerName;
            controllerDNS = inControllerDNS;
            controllerSid = inControllerSid;
            
            // A null list leaves the registrar collection empty rather than null, so
            // ControllerRegistrarInfo never returns null.
            if (registrarInfo != null)
            {
                // Copies the entries into this instance's own list, so later changes to the
                // caller's list are not seen here, though the entry objects themselves are shared.
                controllerRegistrarInfo.AddRange(registrarInfo);
            }
        }

        /// <summary>
        /// NetBIOS name of the AD controller or domain.
        /// </summary>
        public string ControllerName
        {
            get { return controllerName; }
            set { controllerName = value; }
        }

        /// <summary>
        /// DNS name of the AD controller. If the value is empty, it will be deduced from the 
        /// .Net domain in which the current process is running. If other services need to use the same .Net domain, the AppDomain
        /// initialisation should be done before invoking one of the ADSupport.CreateProvider functions.
        /// </summary>
        public string ControllerDns
        {
            get { return controllerDNS; }
            set { controllerDNS = value; }
        }

        /// <summary>
        /// Distinguished name of the AD Controller. Empty String if unknown.
        /// </summary>
        public string ControllerDN
        {
            get { return controllerDN; }
            set { controllerDN = value; }
        }

        /// <summary>
        /// Security Identifier of the AD Controller. Null if unknown.
        /// </summary>
        public SecurityIdentifier ControllerSid
        {
            get { return controllerSid; }
            set { controllerSid = value; }
        }

        /// <summary>
        /// A collection of RegistrarEndpoints. Used to populate the Service Connection Point information
        /// on an AD Controller.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "We want to keep the XML serialisation simple, such that it can be modified manaully")]
        public List<RegistrarEndpointInfo> ControllerRegistrarInfo
        {
            // Get-only, but the list it returns is the live internal list, so callers add and
            // remove endpoints on it directly. Replacing the list itself is not possible.
            get { return controllerRegistrarInfo; }
        }
    }
}
