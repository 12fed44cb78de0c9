/*
 * Reads one farm's Active Directory objects. The farm OU and its Controllers group entry stay open
 * for the object's lifetime and are released by Dispose. The RegistrationServices container is
 * found again on each call that needs it and disposed afterwards. FindControllers walks that
 * container's SCP children, resolves each one through the provider to its controller computer's
 * DN, name and SID, and deserializes every url value into a RegistrarEndpointInfo. The group entry
 * also supplies the group SID and the authorization manager for service calls. Membership and SCP
 * changes always throw, because the controller performs them itself.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml.Serialization;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// A farm held in Active Directory: the farm OU, its Controllers group (or the group the
    /// registry redirects to) and the controllers' registration-service SCPs, one per controller,
    /// named after the controller computer's object GUID, with its DNS name in serviceDnsName and
    /// each registrar endpoint as a serialized RegistrarEndpointInfo in url.
    /// </summary>
    internal class ADFarm : IADFarm
    {
        /// <summary>
        /// Owned by this object and disposed by Dispose; null afterwards, so no member may be used
        /// after disposal.
        /// </summary>
        private DirectoryEntry m_farmOU;
        private DirectoryEntry m_serversGroup;
        private readonly ADProvider m_provider;

        /// <summary>
        /// Looks up the Controllers group as a direct child of the farm OU; the other constructor
        /// lets a caller supply a group entry found some other way.
        /// </summary>
        internal ADFarm(DirectoryEntry farmOU, ADProvider provider)
            : this(farmOU, provider, farmOU.Children.Find(ADSupportConstants.ServersGroupCommonName, ADSupportConstants.GroupSchemaClassName))
        {
        }

        /// <summary>
        /// Takes ownership of both entries: Dispose disposes them, so the caller must not dispose
        /// them as well.
        /// </summary>
        internal ADFarm(DirectoryEntry farmOU, ADProvider provider, DirectoryEntry serversGroup)
        {
            m_farmOU = farmOU;
            m_provider = provider;
            m_serversGroup = serversGroup;
        }

        /// <summary>
        /// Safe to call twice: each field is nulled after disposal, so a second call finds nothing
        /// to release. The provider is not disposed here; it belongs to whoever created this farm.
        /// </summary>
        public void Dispose()
        {
            if (m_serversGroup != null)
            {
                m_serversGroup.Dispose();
                m_serversGroup = null;
            }
            if (m_farmOU != null)
            {
                m_farmOU.Dispose();
                m_farmOU = null;
            }
        }

        public void AddControllerToFarm(string controllerDN)
        {
            // Always throws: an InvalidOperation error wrapping NotImplementedException, so
            // callers can tell the operation is refused rather than failed.
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Controllers are added to the farm by the controller"));
        }

        public void RemoveControllerFromFarm(string controllerDN)
        {
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Controllers are removed from the farm by the controller"));
        }

        public void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints)
        {
            throw new ADSupportException(ADSupportError.InvalidOperation, new NotImplementedException("Controller SCPs are published by the controller"));
        }

        public void DisableStaleScpsForCurrentController()
        {
            // The container entry is looked up for this call only and disposed as soon as the
            // provider's clean-up returns.
            using (DirectoryEntry registrationServices = RegistrationServices())
            {
                m_provider.DisableStaleScpsForController(CurrentMachineDN, registrationServices);
            }
        }

        public string CurrentMachineDN
        {
            // Not cached: each read asks the provider again.
            get { return m_provider.FindThisComputerDN(); }
        }

        public SecurityIdentifier ControllersGroupSid
        {
            // Reads the first objectSid value as a binary SID starting at offset 0; needs the
            // group entry, so it fails after Dispose.
            get { return new SecurityIdentifier((byte[])m_serversGroup.Properties[ADSupportConstants.SidProperty][0], 0); }
        }

        public ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            // The manager is built on this farm's group entry, which Dispose releases.
            return new DirectoryGroupAuthorizationManager(m_serversGroup, unauthorizedUserHandler);
        }

        /// <summary>
        /// The controllers whose SCP still holds registrar endpoints; an SCP that cannot be
        /// resolved to its controller is skipped.
        /// </summary>
        public IList<ADControllerInfo> FindControllers()
        {
            Log.TraceEntryExit("ADFarm - FindControllers - entry");

            List<ADControllerInfo> controllers = new List<ADControllerInfo>();
            // Built once per call and reused for every url value of every SCP.
            XmlSerializer xs = new XmlSerializer(typeof(RegistrarEndpointInfo));

            using (DirectoryEntry registrationServices = RegistrationServices())
            {
                foreach (DirectoryEntry scp in registrationServices.Children)
                {
                    // Disposes every child, including the ones skipped below.
                    using (scp)
                    {
                        // Children of other classes, and SCPs with no url values, are left out of
                        // the result entirely.
                        if (scp.SchemaClassName != ADSupportConstants.ScpSchemaClassName || scp.Properties[ADSupportConstants.UrlPropertyName].Count == 0)
                        {
                            continue;
                        }
                        try
                        {
                            ADControllerInfo c = new ADControllerInfo();
                            // The SCP's name is looked up as an object identifier to find the
                            // controller computer's DN.
                            c.ControllerDN = m_provider.FindObjectDN(scp.Properties[ADSupportConstants.NameProperty].Value.ToString());
                            c.ControllerDns = scp.Properties[ADSupportConstants.ServiceDnsNamePropertyName].Value.ToString();
                            using (DirectoryEntry computer = m_provider.BindToObject(c.ControllerDN))
                            {
                                c.ControllerName = computer.Properties[ADSupportConstants.NameProperty].Value.ToString();
                            }
                            c.ControllerSid = m_provider.FindObjectSid(c.ControllerDN);
                            foreach (object url in scp.Properties[ADSupportConstants.UrlPropertyName])
                            {
                                // Each url value is one serialized RegistrarEndpointInfo string;
                                // endpoints are added in attribute order.
                                c.ControllerRegistrarInfo.Add((RegistrarEndpointInfo)xs.Deserialize(new StringReader((string)url)));
                            }
                            // Added only after every lookup succeeds, so a failure part-way never
                            // leaves a half-filled controller in the list.
                            controllers.Add(c);
                            Log.TraceMsg("Adding controller to list: {0}, {1}", c.ControllerDns, c.ControllerName);
                        }
                        catch (Exception e)
                        {
                            // Any failure, such as an unresolvable name or a missing
                            // serviceDnsName value, skips only this SCP; the loop continues with
                            // the next child.
                            Log.TraceMsg("Failed to get the controller for SCP {0}, skipping...\n{1}", scp.Path, e);
                        }
                    }
                }
            }
            // Empty when the container holds no usable SCPs.
            return controllers;
        }

        private DirectoryEntry RegistrationServices()
        {
            // The caller owns and must dispose the returned entry.
            return m_farmOU.Children.Find(ADSupportConstants.RegistrationServicesCommonName, ADSupportConstants.ContainerSchemaClassName);
        }
    }
}
