/*
 * Checks that incoming ICA settings form a Config element in the Portica namespace, copies them
 * into a fresh document, then lays each local policy entry over that copy through the registry
 * data manager and returns the document's root. Any failure leaves as a FaultException carrying a
 * ConfigurationError, so a caller can tell badly formed input from a failed merge. The registry
 * manager lives as long as the helper and is released by Dispose.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Why the ICA settings could not be applied.
    /// </summary>
    [DataContract]
    public class ConfigurationError
    {
        public enum ErrorReason
        {
            MergeFailure,
            InvalidConfig,
            InvalidFormat,
            NotActivated
        }

        [DataMember]
        public ErrorReason Reason { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    /// <summary>
    /// Merges the ICA settings the controller sends (a Config element in the "Portica.xsd"
    /// namespace) with this machine's ICA policy in the registry, which wins: each value below,
    /// under HKLM\Software\Policies\Obrotro\VirtualDesktopAgent\ICA, replaces its element.
    /// </summary>
    public class ConfigurationSettingsHelper : IDisposable
    {
        private const string PolicyKey = @"Software\Policies\Obrotro\VirtualDesktopAgent\ICA\";

        /// <summary>
        /// Each entry pairs a registry value under PolicyKey with the element path it overrides and
        /// the type the value is read as; entries are applied in this order.
        /// </summary>
        private static readonly RegistryKeyXmlPathStruct[] LocalPolicy =
        {
            new RegistryKeyXmlPathStruct(PolicyKey + "ListenerPort", "Config/Listener/Port", NodeType.IsInteger),
            new RegistryKeyXmlPathStruct(PolicyKey + "EncryptionLevel", "Config/Security/EncryptionLevel", NodeType.IsString),
            new RegistryKeyXmlPathStruct(PolicyKey + "ClipboardRedirection", "Config/Policy/ClipboardRedirection", NodeType.IsBool),
        };

        private readonly RegistryDataManager m_registryDataManager = new RegistryDataManager();

        public XmlElement ReadRegistrySettingsAndMerge(XmlElement protocolSettings)
        {
            XmlDocument doc = new XmlDocument();
            if (protocolSettings != null)
            {
                // The check runs before the try block, so a wrong element is reported as
                // InvalidFormat and is never rewrapped as MergeFailure.
                if (protocolSettings.LocalName != "Config" || protocolSettings.NamespaceURI != PorticaStackController.PorticaNamespace)
                {
                    throw Fault(ConfigurationError.ErrorReason.InvalidFormat, "ICA settings are not a Config element in the " + PorticaStackController.PorticaNamespace + " namespace");
                }
                // ImportNode with deep set copies the whole subtree into this document, so the
                // merge edits the copy and never the caller's element.
                doc.AppendChild(doc.ImportNode(protocolSettings, true));
            }

            try
            {
                XmlElementUtility utility = new XmlElementUtility(string.Empty, PorticaStackController.PorticaNamespace);
                foreach (RegistryKeyXmlPathStruct setting in LocalPolicy)
                {
                    m_registryDataManager.PopulateXmlElementInDoc(setting, doc, utility);
                }
                // The document has no root here only when no settings came in and no policy entry
                // added one; the utility then builds a Config element so there is a root to
                // return.
                if (doc.DocumentElement == null)
                {
                    utility.CreateNestedElementsInDocument(doc, new[] { "Config" });
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("ConfigurationSettingsHelper: merging local ICA policy failed: {0}", e);
                // The full exception goes to the trace; only its message reaches the fault.
                throw Fault(ConfigurationError.ErrorReason.MergeFailure, e.Message);
            }
            return doc.DocumentElement;
        }

        private static FaultException<ConfigurationError> Fault(ConfigurationError.ErrorReason reason, string description)
        {
            ConfigurationError error = new ConfigurationError();
            error.Reason = reason;
            error.Description = description;
            return new FaultException<ConfigurationError>(error, description);
        }

        public void Dispose()
        {
            m_registryDataManager.Dispose();
        }
    }
}
