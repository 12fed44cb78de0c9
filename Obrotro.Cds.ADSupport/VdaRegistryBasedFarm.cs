using System;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Cds.CdsUtilities;
#if CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
#endif

namespace Obrotro.Cds.ADSupport
{
    public class SidBasedAuthorizationManager : ServiceAuthorizationManager
    {
        List<SecurityIdentifier> m_trustedSids;

        internal SidBasedAuthorizationManager(List<SecurityIdentifier> trustedSIDs)
        {
            m_trustedSids = trustedSIDs;
        }

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            try
            {
                Log.TraceEntryExit("CheckAccessCore: entered, have {0} trusted DDCs", m_trustedSids.Count);

                ServiceSecurityContext securityContext = operationContext.ServiceSecurityContext;

                if (securityContext == null)
                {
                    Log.TraceMsg("no security context in CheckAccessCore!");
                    return false;
                }
                
                return UserAllowed(securityContext.WindowsIdentity);
            }
            catch(Exception e)
            {
                Log.TraceMsg("Connection authorization check failed: " + e);
                throw;
            }
            finally
            {
                Log.TraceEntryExit("CheckAccessCore: exited");
            }
        }

        private bool UserAllowed(WindowsIdentity identity)
        {
            bool rv = (identity != null) && m_trustedSids.Contains(identity.User);

            if (!rv)
                Log.TraceEntryExit("UserAllowed: found no matching controllers, access not allowed for user {0} {1}", identity == null ? "<NULL>" : identity.Name,
                                                                                                                       identity == null ? "<NULL>" : identity.Owner.Value);

            return rv;
        }
    }

#if CODE_ANALYSIS
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", Scope = "member", Target = "Obrotro.Cds.ADSupport.VdaRegistryBasedADProvider.#.ctor(System.String[],System.Security.Principal.SecurityIdentifier[],System.String,System.Boolean)", MessageId = "controllers")]
#endif
    class VdaRegistryBasedADProvider : ADProvider
    {
        public VdaRegistryBasedADProvider(string[] controllers, SecurityIdentifier[] sids, string endpointPattern, bool supportMultipleForestEnvironment)
        {
            m_farm = new VdaRegistryBasedFarm(controllers, sids, endpointPattern, supportMultipleForestEnvironment);
        }

        private VdaRegistryBasedADProvider() { }

        ~VdaRegistryBasedADProvider()
        {
            Dispose(false);
        }

        public override IADFarm FindFarmByGuid(string farmGuid)
        {
            return m_farm;
        }

        public override IADFarm FindFarmByDN(string distinguishedName)
        {
            return m_farm;
        }
    }

    class VdaRegistryBasedFarm : IADFarm
    {
        const string DEFAULT_REGISTRAR_ADDRESS_FORMAT = "http://{0}:8080/Obrotro/CdsController/IRegistrar";
        const string DEFAULT_REGISTRAR_BINDING = "WsHttpBindingIRegistrarEndpoint";
        const string DEFAULT_REGISTRAR_CONTRACT = "Obrotro.Cds.Protocol.Controller.IRegistrar";

        string[] m_controllers;
        string m_endpointPattern;

        List<ADControllerInfo> m_controllerInfoList; 
        List<SecurityIdentifier> m_controllerSids;

        bool m_supportMultipleForestEnvironment;

        internal VdaRegistryBasedFarm(string[] controllers, SecurityIdentifier[] controllerSids, string endpointPattern, bool supportMultipleForestEnvironment)
        {
            m_controllers = controllers;
            m_endpointPattern = endpointPattern;
            m_supportMultipleForestEnvironment = supportMultipleForestEnvironment;

            if (controllerSids != null)
            {
                m_controllerSids = new List<SecurityIdentifier>(controllerSids);
            }
        }
       
        ~VdaRegistryBasedFarm()
        {
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
        }

#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.ADSupport.ADSupportException.#ctor(Obrotro.Cds.ADSupport.ADSupportError,System.Exception)")]
#endif
        public void AddControllerToFarm(string controllerDN)
        {
            Log.TraceErr("VDARegistryBasedFarm - AddControllerToFarm not implemented");
            
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot add controllers to a registry-based farm"));
        }

#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.ADSupport.ADSupportException.#ctor(Obrotro.Cds.ADSupport.ADSupportError,System.Exception)")]
#endif
        public void RemoveControllerFromFarm(string controllerDN)
        {
            Log.TraceErr("VDARegistryBasedFarm - RemoveControllerFromFarm not implemented");

            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot remove controllers from a registry-based farm"));
        }

#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.ADSupport.ADSupportException.#ctor(Obrotro.Cds.ADSupport.ADSupportError,System.Exception)")]
#endif
        public void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints)
        {
            Log.TraceErr("VDARegistryBasedFarm - UpdateControllerScp not implemented");

            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot update controller SCP in a registry-based farm"));
        }

#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.ADSupport.ADSupportException.#ctor(Obrotro.Cds.ADSupport.ADSupportError,System.Exception)")]
#endif
        public void DisableStaleScpsForCurrentController()
        {
            Log.TraceErr("VDARegistryBasedFarm - DisableStaleScpsForCurrentController not implemented");

            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot disable controllers SCP's in a registry-based farm"));
        }
        
#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.ADSupport.ADSupportException.#ctor(Obrotro.Cds.ADSupport.ADSupportError,System.Exception)")]
#endif
        public string CurrentMachineDN
        {
            get
            {
                Log.TraceErr("VDARegistryBasedFarm - CurrentMachineDN not implemented");
                
                throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Cannot retrieve controllers CN in a registry-based farm"));
            }
        }

        public IList<ADControllerInfo> FindControllers()
        {
            Log.TraceEntryExit("VDARegistryBasedFarm - FindControllers - entry");

            CreateControllerInfo();

            return m_controllerInfoList;
        }

        public ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            Log.TraceEntryExit("VDARegistryBasedFarm - returning server authorization manager - entry");

            CreateControllerInfo();

            return new SidBasedAuthorizationManager(m_controllerSids);
        }

        public SecurityIdentifier ControllersGroupSid
        {
            get
            {
                //
                // In this case, we should never get back to the authorization manager without having sorted out the controller info
                // items - they are only being asked for one place.
                // 
                // So we can return a null SID here
                //
                return null;
            }
        }

        static string EscapeLdapFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

#if CODE_ANALYSIS
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Scope = "member", Target = "Obrotro.Cds.ADSupport.VdaRegistryBasedFarm.#CreateControllerInfo()")]
#endif
        void CreateControllerInfo()
        {
            if (m_controllerInfoList != null)
                return;

            // Both lists are kept only once the lookup has finished, so a lookup that throws is
            // tried again on the next call.
            List<ADControllerInfo> controllerInfoList = new List<ADControllerInfo>();

            bool bGetSid = (m_controllerSids == null);
            List<SecurityIdentifier> controllerSids = m_controllerSids;

            if (bGetSid)
            {
                Log.TraceMsg("A sid will be obtained for each controller");
                controllerSids = new List<SecurityIdentifier>();
            }
            else
            {
                Log.TraceMsg("Sid list from registry will be used");
            }

            XmlSerializer xs = string.IsNullOrEmpty(m_endpointPattern) ? null : new XmlSerializer(typeof(RegistrarEndpointInfo));

            Log.TraceMsg("Creating controller info for {0} controllers", m_controllers.Length);

            using (Domain d = Domain.GetComputerDomain())
            {
                Forest forest = d.Forest;

                using (GlobalCatalog catalog = forest.FindGlobalCatalog())
                using (DirectorySearcher s = catalog.GetDirectorySearcher())
                {
                    s.PropertiesToLoad.Clear();
                    s.PropertiesToLoad.AddRange(new string[] { ADSupportConstants.SidProperty, ADSupportConstants.DNProperty, ADSupportConstants.NameProperty, ADSupportConstants.DnsHostName });

                    foreach (string controllerName in m_controllers)
                    {
                        SecurityIdentifier controllerSid = null;
                        SearchResult controllerEntry = null;

                        string[] controllerComponents = controllerName.Split('.');

                        // we only search a global catalog with the customer forest, so its always going to be quicker to search on a host name with no wildcards
                        s.Filter = "(&(objectCategory=computer)(name=" + EscapeLdapFilterValue(controllerComponents[0]) + "))";

                        Log.TraceMsg("Attempting to validate controller {0} by looking up {1} attribute in AD", controllerComponents[0], ADSupportConstants.NameProperty);

                        // because we search using the name which is ambiguous between forests we will have to do some explicit filtering
                        foreach (SearchResult r in s.FindAll())
                        {
                            string strHostname = r.Properties[ADSupportConstants.DnsHostName][0].ToString();

                            if (String.Equals(strHostname, controllerName, StringComparison.OrdinalIgnoreCase))
                            {
                                controllerEntry = r;
                                controllerSid = new SecurityIdentifier(controllerEntry.Properties[ADSupportConstants.SidProperty][0] as byte[], 0);
                                Log.TraceMsg("Obtained controller SID: {0}", controllerSid.Value);
                                break;
                            }
                        }

                        try
                        {
                            ADControllerInfo c = new ADControllerInfo();

                            if (controllerEntry == null)
                            {
                                if (m_supportMultipleForestEnvironment == true)
                                {
                                    Log.TraceMsg("Failed to find controller {0} in AD, faking up entry...", controllerName);

                                    c.ControllerDN = "Fake DN";
                                    c.ControllerDns = controllerName;
                                    c.ControllerName = controllerName;

                                    // AD info is required, but, in the case of the VDA we will never be sending messages to a controller with this SID, so
                                    // just use a fake SID that is quick to create.

                                    controllerSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                                }
                                else
                                {
                                    Log.TraceErr("Failed to find controller {0} in AD, skipping...", controllerName);
                                    continue;
                                }
                            }
                            else
                            {
                                Log.TraceMsg("AD object found");

                                c.ControllerDN = controllerEntry.Properties[ADSupportConstants.DNProperty][0].ToString();
                                c.ControllerDns = controllerEntry.Properties[ADSupportConstants.DnsHostName][0].ToString();
                                c.ControllerName = controllerEntry.Properties[ADSupportConstants.NameProperty][0].ToString();
                            }

                            c.ControllerSid = controllerSid;

                            // find the endpoint
                            RegistrarEndpointInfo ei;

                            if (xs == null)
                            {
                                Log.TraceMsg("No endpoint pattern found, using defaults");

                                ei = new RegistrarEndpointInfo();

                                ei.Address = String.Format(CultureInfo.InvariantCulture, DEFAULT_REGISTRAR_ADDRESS_FORMAT, c.ControllerDns);
                                ei.Binding = DEFAULT_REGISTRAR_BINDING;
                                ei.Contract = DEFAULT_REGISTRAR_CONTRACT;
                            }
                            else
                            {
                                ei = (RegistrarEndpointInfo) xs.Deserialize(new StringReader(m_endpointPattern));
                                ei.Address = String.Format(CultureInfo.InvariantCulture, ei.Address, c.ControllerDns);
                            }

                            // add the endpoint to the controller info
                            c.ControllerRegistrarInfo.Add(ei);

                            // add the controller info to the ADProvider
                            controllerInfoList.Add(c);

                            Log.TraceMsg("Adding controller to list: {0}, {1}, {2}", c.ControllerDns, c.ControllerName, c.ControllerRegistrarInfo[0].Address);

                            if (bGetSid)
                                controllerSids.Add(controllerSid);
                        }
                        catch (Exception e)
                        {
                            Log.TraceMsg("Failed to get sufficient information for controller ({0}) in AD, skipping...\n{1}", controllerName, e);
                            // don't add this controller to the farm, as we can't get sufficient information
                            continue;
                        }
                    }
                }
            }

            m_controllerSids = controllerSids;
            m_controllerInfoList = controllerInfoList;
        }
    }
}
