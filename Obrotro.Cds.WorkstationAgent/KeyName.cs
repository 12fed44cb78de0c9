/*
 * Defines the dotted key strings that name workstation and session properties, plus a helper that
 * builds per-session keys. Workstation state keys are built at compile time from the
 * Workstation.StateValues prefix and a bare element name. Session keys are stored relative to one
 * session, so SessionProperty can prefix them with "Session" and a session id. PersistentRequest
 * spells the UserSid and ImpersonationID segments literally in its query patterns, so those must
 * stay equal to SessionUserSid and SessionImpersonationToken.
 */
using System.ServiceModel;
using System.Globalization;

namespace Obrotro.Cds.WorkstationAgent
{
    public static class KeyName
    {
        public const string Workstation = "Workstation";
        public const string WorkstationState = "Workstation.State";
        public const string PorticaError = "Workstation.PortIcaError";
        public const string PorticaErrorReason = "Workstation.PortIcaError.Reason";
        public const string PorticaErrorMessage = "Workstation.PortIcaError.Message";

        /// <summary>
        /// Bare element names with no prefix; each one is also the last segment of the matching
        /// full key below, for example DesktopIdElement "DesktopId" ends the DesktopId key.
        /// </summary>
        public const string WorkstationStateValuesElement = "StateValues";
        public const string DesktopIdElement = "DesktopId";
        public const string ProductLicenseNameElement = "ProductLicenseName";
        public const string ProductEditionElement = "ProductEdition";
        public const string LicensingModelElement = "LicensingModel";
        public const string LicenseBurnInDateElement = "LicenseBurnInDate";
        public const string HasValidLicenseElement = "HasValidLicense";
        public const string LicenseServerNameElement = "LicenseServerName";
        public const string LicenseServerPortElement = "LicenseServerPort";
        public const string GroupNameElement = "DesktopGroup";
        public const string FarmNameElement = "FarmName";
        public const string GroupIdElement = "DesktopGroupId";
        public const string FarmIdElement = "FarmId";
        public const string ProtocolElement = "Protocol";

        /// <summary>
        /// Written as a literal rather than built from Workstation and
        /// WorkstationStateValuesElement, so renaming either of those leaves this prefix, and every
        /// key built from it, unchanged; FarmId, for example, is "Workstation.StateValues.FarmId".
        /// </summary>
        public const string WorkstationStateValues = "Workstation.StateValues";
        public const string DesktopId = WorkstationStateValues + "." + DesktopIdElement;
        public const string ProductLicenseName = WorkstationStateValues + "." + ProductLicenseNameElement;
        public const string ProductEdition = WorkstationStateValues + "." + ProductEditionElement;
        public const string LicensingModel = WorkstationStateValues + "." + LicensingModelElement;
        public const string LicenseBurnInDate = WorkstationStateValues + "." + LicenseBurnInDateElement;
        public const string HasValidLicense = WorkstationStateValues + "." + HasValidLicenseElement;
        public const string LicenseServerName = WorkstationStateValues + "." + LicenseServerNameElement;
        public const string LicenseServerPort = WorkstationStateValues + "." + LicenseServerPortElement;
        public const string DesktopGroupName = WorkstationStateValues + "." + GroupNameElement;
        public const string FarmName = WorkstationStateValues + "." + FarmNameElement;
        public const string DesktopGroupId = WorkstationStateValues + "." + GroupIdElement;
        public const string FarmId = WorkstationStateValues + "." + FarmIdElement;
        public const string Protocol = WorkstationStateValues + "." + ProtocolElement;

        /// <summary>
        /// Session is the root segment used by SessionProperty; the keys after it are relative to
        /// one session and carry neither that root nor a session id.
        /// </summary>
        public const string Session = "Session";
        public const string SessionState = "State";
        public const string SessionName = "Name";
        public const string SessionUserSid = "UserSid";
        public const string SessionDeviceId = "DeviceID";
        public const string SessionImpersonationToken = "ImpersonationID";
        public const string SessionLogOnTime = "LogonTime";
        public const string SessionBrokering = "Brokering";
        /// <summary>
        /// Nested keys add one dotted level under their group, so SessionPublishedEntity is
        /// "Brokering.PublishedEntity" and SessionClientAddress is "Client.Address".
        /// </summary>
        public const string SessionPublishedEntity = SessionBrokering + "." + "PublishedEntity";
        public const string SessionBrokeredDomainName = SessionBrokering + "." + "Domain";
        public const string SessionBrokeredUser = SessionBrokering + "." + "User";
        public const string SessionBrokeredUserSid = SessionBrokering + "." + "UserSid";
        public const string SessionBrokeringRef = SessionBrokering + "." + "ControllerSessionID";
        public const string SessionClientId = "ClientID";
        public const string SessionClient = "Client";
        public const string SessionClientAddress = SessionClient + "." + "Address";
        public const string SessionClientName = SessionClient + "." + "Name";
        public const string SessionClientHardwareId = SessionClient + "." + "HardwareId";
        public const string SessionDisplay = "Display";
        public const string SessionDisplayHorizontalResolution = SessionDisplay + "." + "HorizontalResolution";
        public const string SessionDisplayVerticalResolution = SessionDisplay + "." + "VerticalResolution";
        public const string SessionConnection = "Connection";
        public const string SessionConnectionProtocol = SessionConnection + ".Protocol";
        public const string SessionConnectionEncryptionLevel = SessionConnection + ".EncryptionLevel";

        /// <summary>
        /// Joins Session, the id and the property name with dots using invariant culture, so
        /// SessionProperty("2", SessionDisplayVerticalResolution) yields
        /// "Session.2.Display.VerticalResolution"; a null id or name is formatted as empty, giving
        /// an empty segment such as "Session..Name".
        /// </summary>
        public static string SessionProperty(string sessionId, string propertyName)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
                Session, sessionId, propertyName
            );
        }
   }
}
