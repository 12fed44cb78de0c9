/*
 * Shared vocabulary for the Active Directory support layer. It holds the error codes carried by
 * ADSupportException, the LDAP attribute, class and relative-name strings and numeric codes the
 * providers compare against, and the progress events reported while a farm is created. It also
 * defines the two interfaces through which callers query the directory and work with one farm:
 * IADSupportProvider hands out IADFarm objects. Both interfaces are disposable, so each provider
 * and farm must be disposed when finished.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.ServiceModel;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Unknown is 0, the default value, and later members number upward in declaration order, so
    /// inserting or reordering members changes the values of those that follow.
    /// </summary>
    public enum ADSupportError
    {
        Unknown = 0,
        InvalidBaseOU,
        ADTimeout,
        InvalidOperation,
        InvalidBaseOUStructure,
        FailedToPublishScp,
        FailedToRemoveScp,
        FailedToUpdateScp,
        FailedToGetAttributes,
        FailedToAddControllerToServersGroup,
        FailedToFindObjectGuid,
        FailedToFindObjectSid,
        FailedToFindObjectDN,
    }

    public class ADSupportConstants
    {
        /// <summary>
        /// Prefix for building ADsPath strings from a distinguished name.
        /// </summary>
        internal const string LdapPrefix = "LDAP://";

        internal const string OrganizationalUnitSchemaClassName = "organizationalUnit";
        /// <summary>
        /// These relative names include the CN= prefix because they are passed to
        /// DirectoryEntries.Find, as ADFarm does; ControllersGroupName and ServersContainerName
        /// hold the same names without the prefix.
        /// </summary>
        internal const string FarmScpCommonName = "CN=Farm SCP";
        internal const string ScpSchemaClassName = "serviceConnectionPoint";
        internal const string ServersGroupCommonName = "CN=Controllers";
        internal const string GroupSchemaClassName = "group";
        internal const string RegistrationServicesCommonName = "CN=RegistrationServices";
        internal const string ContainerSchemaClassName = "container";
        internal const string SamAccountName = "sAMAccountName";
        internal const string DnsHostName = "dNSHostName";
        internal const string ServicePrincipalName = "servicePrincipalName";
        internal const string SidProperty = "objectSid";
        internal const string GroupType = "groupType";
        internal const string OUPropertyName = "ou";
        
        internal const string XenDesktopGuidKeyword = "54AFB4D3-4736-881E-421C4DA1EAAC";
        internal const string XenDesktopKeyword = "XenDesktop";
        internal const string FarmKeywordPrefix = "XDFarm:";

        internal const string ObrotroVendorGuidKeyword = "CC071D3E-773B-A7C1-BC8979313FAE";
        internal const string ObrotroKeyword = "Obrotro Systems Inc";

        internal const string DesktopServerGuidKeyword = "0A1988B8-9B6F-4CA0-BBA4-6C7BD4D020B4";

        internal const string ControllersGroupName = "Controllers";
        internal const string ServersContainerName = "RegistrationServices";
        internal const string ControllerScpClassName = "DDCRegistrar";

        /// <summary>
        /// Attribute names as LDAP spells them, used both to load properties and to index search
        /// results.
        /// </summary>
        internal const string DNProperty = "distinguishedName";
        internal const string NameProperty = "name";

        internal const string IsCriticalSystemObject = "isCriticalSystemObject";

        internal const string ObjectClassPropertyName = "objectClass";
        internal const string DomainObjectClass = "domain";
        internal const string ObjectGuidPropertyName = "objectGuid";

        internal const string UrlPropertyName = "url";
        internal const string ServiceDnsNamePropertyName = "serviceDnsName";

        internal const string MemberPropertyName = "member";

        internal const string KeywordsPropertyName = "keywords";
        internal const string ServiceClassNamePropertyName = "serviceClassName";

        internal const string ObjectClassGroup = "group";

        /// <summary>
        /// Together name a registry value under this key path; the value name shows that it holds
        /// the Controllers group's GUID.
        /// </summary>
        internal const string ServersGroupGuidValue = "ControllersGroupGuid";
        internal const string ServersGroupKeyPath = @"Software\Obrotro\ADConfig";

        internal const int ObjectAlreadyExists = unchecked((int)0x80071392);
        /// <summary>
        /// groupType bit flags. SecurityEnabled (0x80000000) ORed with GlobalGroupType (2) gives
        /// GlobalSecurityGroupType 0x80000002, and ORed with LocalGroupType (4) gives
        /// LocalSecurityGroupType 0x80000004. unchecked is needed because the values exceed
        /// int.MaxValue and become negative ints.
        /// </summary>
        internal const int GlobalSecurityGroupType = unchecked((int)0x80000002);
        internal const int GlobalGroupType = unchecked((int)0x00000002);
        internal const int LocalGroupType = unchecked((int)0x00000004);
        internal const int LocalSecurityGroupType = unchecked((int)0x80000004);
        internal const int SecurityEnabled = unchecked((int)0x80000000);

        // When the network connection is not a trust, we get back a HResult that corresponds to a fairly non-descript error.
        public const int DomainNotExistOrCannotBeContacted = unchecked((int)0x8007054B);
    }

    /// <summary>
    /// Reported through CreateFarmProgressCallback, with a context string describing the object or
    /// step involved.
    /// </summary>
    public enum ProgressAction
    {
        CreatingObject,
        Information,
        Verifying,
        Success,
        Failure,
        Skipping,
        DefaultOverridden,
        DefaultOverriddenNotFound
    }

    public delegate void CreateFarmProgressCallback(ProgressAction action, string context);

    // interface for ad queries used in farm creation
    public interface IADSupportProvider : System.IDisposable
    {
        string FindThisComputerDN();
        SecurityIdentifier FindThisComputerSid();
        ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid);
        bool IsOUFarmOU(string ouDN);
        bool IsChildDNInUse(string ouDN, string childName);
        string NormaliseName(string name);
        string FindObjectGuid(string objectDN);
        IADFarm Farm { get; }
        /// <summary>
        /// Takes the farm OU's full DN; the other overload takes the parent container's DN and the
        /// name of the OU to create under it.
        /// </summary>
        IADFarm CreateFarm(string normalizedFarmDN, string farmName, CreateFarmProgressCallback progressCallback);
        IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback);
        IADFarm FindFarmByGuid(string farmGuid);
        IADFarm FindFarmByDN(string distinguishedName);
        /// <summary>
        /// Resolves an object GUID string to a DN, the reverse of FindObjectGuid; ADFarm passes an
        /// SCP's name here.
        /// </summary>
        string FindObjectDN(string objectGuid);
        DirectoryEntry BindToObject(Guid objectGuid);
        DirectoryEntry BindToObject(string objectDN);
        bool IsCriticalSystemObject(string objectDN);
        bool IsDomainRoot(string objectDN);
    }

    /// <summary>
    /// Implemented by ADFarm and by the registry-based farm; both implementations always throw from
    /// the three mutating members below.
    /// </summary>
    public interface IADFarm : System.IDisposable
    {
        void AddControllerToFarm(string controllerDN);
        void RemoveControllerFromFarm(string controllerDN);
        void UpdateControllerScp(string controllerDN, IList<RegistrarEndpointInfo> wcfEndpoints);
        IList<ADControllerInfo> FindControllers();
        ServiceAuthorizationManager ServerAuthorisationManager(NotifyUnauthorizedUser unauthorizedUserHandler);
        /// <summary>
        /// May be null: the registry-based farm always returns null.
        /// </summary>
        SecurityIdentifier ControllersGroupSid { get; }
        void DisableStaleScpsForCurrentController();
        string CurrentMachineDN { get; }
    }
}
