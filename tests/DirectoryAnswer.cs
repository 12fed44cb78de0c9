/*
 * Answers the directory queries the agent makes when it looks up its farm, controllers and own
 * computer SID. It returns values fixed at construction. Only FindControllers,
 * FindThisComputerSid, Farm, Dispose and ServerAuthorisationManager do anything. Every other
 * member throws NotSupportedException, so code that reaches one of them fails with that exception.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.ServiceModel;
using Obrotro.Cds.ADSupport;

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// What Active Directory would answer for the farm and this computer.
    /// </summary>
    internal class DirectoryAnswer : IADSupportProvider, IADFarm
    {
        /// <summary>
        /// Returned as-is by FindThisComputerSid, null included.
        /// </summary>
        private readonly SecurityIdentifier computerSid;
        /// <summary>
        /// The same list instance is returned on every FindControllers call, so changes a caller
        /// makes to it are seen by later calls.
        /// </summary>
        private readonly IList<ADControllerInfo> controllers;

        public DirectoryAnswer(SecurityIdentifier computerSid, IList<ADControllerInfo> controllers)
        {
            this.computerSid = computerSid;
            this.controllers = controllers;
        }

        /// <summary>
        /// The object is its own farm, so controller lookups made through Farm reach the same list.
        /// </summary>
        public IADFarm Farm { get { return this; } }
        public IList<ADControllerInfo> FindControllers() { return controllers; }
        public SecurityIdentifier FindThisComputerSid() { return computerSid; }
        /// <summary>
        /// Holds no resources, so disposing does nothing and may be repeated.
        /// </summary>
        public void Dispose() { }

        public string FindThisComputerDN() { throw new NotSupportedException(); }
        public ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid) { throw new NotSupportedException(); }
        public bool IsOUFarmOU(string ouDN) { throw new NotSupportedException(); }
        public bool IsChildDNInUse(string ouDN, string childName) { throw new NotSupportedException(); }
        public string NormaliseName(string name) { throw new NotSupportedException(); }
        public string FindObjectGuid(string objectDN) { throw new NotSupportedException(); }
        public IADFarm CreateFarm(string normalizedFarmDN, string farmName, CreateFarmProgressCallback progressCallback) { throw new NotSupportedException(); }
        public IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback) { throw new NotSupportedException(); }
        public IADFarm FindFarmByGuid(string farmGuid) { throw new NotSupportedException(); }
        public IADFarm FindFarmByDN(string distinguishedName) { throw new NotSupportedException(); }
        public string FindObjectDN(string objectGuid) { throw new NotSupportedException(); }
        public DirectoryEntry BindToObject(Guid objectGuid) { throw new NotSupportedException(); }
        public DirectoryEntry BindToObject(string objectDN) { throw new NotSupportedException(); }
        public bool IsCriticalSystemObject(string objectDN) { throw new NotSupportedException(); }
        public bool IsDomainRoot(string objectDN) { throw new NotSupportedException(); }
        public void AddControllerToFarm(string controllerDN) { throw new NotSupportedException(); }
        public void RemoveControllerFromFarm(string controllerDN) { throw new NotSupportedException(); }
        public void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints) { throw new NotSupportedException(); }
        /// <summary>
        /// Returns a new WCF ServiceAuthorizationManager each call and ignores the handler, so the
        /// handler is never invoked.
        /// </summary>
        public ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler) { return new ServiceAuthorizationManager(); }
        public SecurityIdentifier ControllersGroupSid { get { throw new NotSupportedException(); } }
        public void DisableStaleScpsForCurrentController() { throw new NotSupportedException(); }
        public string CurrentMachineDN { get { throw new NotSupportedException(); } }
    }
}
