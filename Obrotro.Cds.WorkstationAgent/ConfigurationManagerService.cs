/*
 * Set applies a worker's configuration request in two stages and reports the outcome as a
 * SetResult value instead of throwing. First, any worker settings (license, desktop group and farm
 * values) are turned into key/value entries and written to the shared worker state cache. Second,
 * the ICA protocol element is picked out of the request's protocol settings and merged with
 * registry settings by ConfigurationSettingsHelper. The merged XML string is then handed to the
 * cache's stack controller. The cache is a static field set through Initialize, so every per-call
 * service instance uses the same one.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Xml;
using Obrotro.Cds.CdsController.DynamicDataStore;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Collections.Generic;
using Obrotro.Cds.Protocol.Worker;
using Obrotro.Cds.WorkstationAgent;
using Obrotro.Portica.Sdk;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// PerCall gives each incoming call a fresh instance, so nothing but the static cache persists
    /// between calls.
    /// </summary>
    [ServiceBehavior( InstanceContextMode = InstanceContextMode.PerCall )]
    public class ConfigurationManagerService : IConfiguration
    {
        /// <summary>
        /// Shared by every per-call instance. Initialize must run before the first Set that carries
        /// worker settings. Otherwise the null reference is caught by the general handler and Set
        /// returns InvalidFormat.
        /// </summary>
        static IWorkerStateCache workerStateCache;      

        /// <summary>
        /// Replaces the cache for every later call on any instance; the argument is stored without
        /// a null check.
        /// </summary>
        public static void Initialize(IWorkerStateCache cache)
        {
            workerStateCache = cache;
        }

        /// <summary>
        /// Handle Worker side calls to set the configuration of the PortIca (protocol) stack
        /// </summary>
        /// <param name="request">Stack configuration request</param>
        /// <returns></returns>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't ..." )]
        public Obrotro.Cds.Protocol.Worker.SetResult Set(Obrotro.Cds.Protocol.Worker.SetRequest request)
        {
            Obrotro.Cds.CdsUtilities.Log.TraceMsg("ConfigurationManagerService.Set enter");
            Obrotro.Cds.Protocol.Worker.SetResult result = Obrotro.Cds.Protocol.Worker.SetResult.Success;
            try
            {
                // Worker settings are written before the protocol settings are merged. A later
                // merge or stack failure therefore does not undo the cache update already made
                // here.
                ProcessWorkerSettings(request.WorkerSettings);
                
                string mergedData;
                // The protocol name comes from the enum's ToString, and FindProtocolSettings
                // matches it without regard to case.
                XmlElement protocolSettings = FindProtocolSettings(Obrotro.Cds.Protocol.Controller.Capability.IcaProtocol.ToString(), request.ProtocolSettings);
                // The helper is disposed as soon as the merged XML has been captured as a string,
                // before the stack is configured.
                using (ConfigurationSettingsHelper configurationSettingsHelper = new ConfigurationSettingsHelper())
                {
                    mergedData = configurationSettingsHelper.ReadRegistrySettingsAndMerge(protocolSettings).OuterXml;
                }

                result = Obrotro.Cds.Protocol.Worker.SetResult.Success;

                // Only the serialized merged XML reaches the stack; any
                // FaultException<ConfigurationError> thrown in the try block lands in the handler
                // below.
                workerStateCache.StackController.SetConfiguration( mergedData );
            }
            catch (FaultException<ConfigurationError> e)
            {
                Obrotro.Cds.CdsUtilities.Log.TraceMsg("ConfigurationManagerService.Set Exception while passing settings to PortIca reason<{0}>, description<{1}>",
                    e.Detail.Reason,
                    e.Detail.Description);
                // MergeFailure, InvalidConfig and InvalidFormat all map to InvalidFormat, while
                // NotActivated maps to Rejected.
                switch (e.Detail.Reason)
                {
                    case ConfigurationError.ErrorReason.MergeFailure:
                    case ConfigurationError.ErrorReason.InvalidConfig:
                    case ConfigurationError.ErrorReason.InvalidFormat:
                        result = Obrotro.Cds.Protocol.Worker.SetResult.InvalidFormat;
                        break;

                    case ConfigurationError.ErrorReason.NotActivated:
                        result = Obrotro.Cds.Protocol.Worker.SetResult.Rejected;
                        break;
                }
            }
            catch (Exception e)
            {
                // Every other failure, including a null request, is reported to the caller as
                // InvalidFormat, never as a thrown exception.
                Obrotro.Cds.CdsUtilities.Log.TraceErr("ConfigurationManagerService.Set Exception:{0}", e.ToString());
                result = Obrotro.Cds.Protocol.Worker.SetResult.InvalidFormat;
            }
            // The exit trace logs the final mapped result, whichever path produced it.
            Obrotro.Cds.CdsUtilities.Log.TraceMsg("ConfigurationManagerService.Set exit return<{0}>", result);
            return result;
        }

        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't ..." )]
        [Conditional( "DEBUG" )]
        private static void WritePicaConfig(string mergedData)
        {
            try
            {
                System.IO.TextWriter textWriter = new System.IO.StreamWriter( "c:\\xml\\picaConfig.xml" );
                textWriter.WriteLine( mergedData );
                textWriter.Close();
            }
            catch ( Exception any )
            {
                Obrotro.Cds.CdsUtilities.Log.TraceMsg(
                    "Error {0} while saving picaConfig.xml. Exception type {1}",
                    any.Message, any.GetType() );
            }
        }

        /// <summary>
        /// Returns the Settings element of the first entry whose ProtocolName equals protocolName
        /// ignoring case, so "icaprotocol" matches "IcaProtocol". A null list, or a list with no
        /// match, gives null.
        /// </summary>
        private static XmlElement FindProtocolSettings(string protocolName, IList<ProtocolSettings> protocolSettings)
        {
            XmlElement settings = null;
            if (protocolSettings != null)
            {
                foreach (ProtocolSettings settingsForProtocol in protocolSettings)
                {
                    if (settingsForProtocol.ProtocolName.Equals(protocolName, StringComparison.OrdinalIgnoreCase))
                    {
                        settings = settingsForProtocol.Settings;
                        break;
                    }
                }
            }
            return settings;
        }

        /// <summary>
        /// A null or empty value adds no entry and only logs that the item is empty. keyElementName
        /// is used only in the log text, and key becomes the cache key.
        /// </summary>
        private static void SetSettingsStringItem(string key, string keyElementName, string value, List<DataEntry> data) 
        {
            if (String.IsNullOrEmpty(value) == false)
            {
                Obrotro.Cds.CdsUtilities.Log.TraceMsg(
                    "ConfigurationManagerService.ProcessWorkerSettings() - Received {0} '{1}' from controller",
                    keyElementName, value);

                data.Add(new DataEntry(key, value));
            }
            else
            {
                Obrotro.Cds.CdsUtilities.Log.TraceMsg(
                    "ConfigurationManagerService.ProcessWorkerSettings() - {0} is empty",
                    keyElementName);
            }
        }

        /// <summary>
        /// A null WorkerSettings returns at once, before any entries are built and before the cache
        /// is touched. Otherwise the nine string items add between zero and nine entries, and the
        /// boolean and integer items are always added. For example, if every string is empty, the
        /// list holds just HasValidLicense and LicenseServerPort. The whole list is then passed to
        /// the cache in a single SetData call.
        /// </summary>
        private static void ProcessWorkerSettings(WorkerSettings workerSettings)
        {
            if (workerSettings == null)
            {
                return;
            }

            List<DataEntry> keyValues = new List<DataEntry>();

            SetSettingsStringItem("Workstation.StateValues.ProductLicenseName", "ProductLicenseName", workerSettings.ProductLicenseName, keyValues);
            SetSettingsStringItem("Workstation.StateValues.ProductEdition", "ProductEdition", workerSettings.ProductEdition, keyValues);
            SetSettingsStringItem("Workstation.StateValues.LicensingModel", "LicensingModel", workerSettings.LicensingModel, keyValues);
            SetSettingsStringItem("Workstation.StateValues.LicenseBurnInDate", "LicenseBurnInDate", workerSettings.LicenseBurnInDate, keyValues);
            SetSettingsStringItem("Workstation.StateValues.LicenseServerName", "LicenseServerName", workerSettings.LicenseServerName, keyValues);
            // The cache key and log label are DesktopGroup, but the value comes from the
            // DesktopGroupName property.
            SetSettingsStringItem("Workstation.StateValues.DesktopGroup", "DesktopGroup", workerSettings.DesktopGroupName, keyValues);
            SetSettingsStringItem("Workstation.StateValues.DesktopGroupId", "DesktopGroupId", workerSettings.DesktopGroupId, keyValues);
            SetSettingsStringItem("Workstation.StateValues.FarmName", "FarmName", workerSettings.FarmName, keyValues);
            SetSettingsStringItem("Workstation.StateValues.FarmId", "FarmId", workerSettings.FarmId, keyValues);

            // Boolean
            Obrotro.Cds.CdsUtilities.Log.TraceMsg(
                "ConfigurationManagerService.ProcessWorkerSettings() - Received HasValidLicense '{0}' from controller",
                workerSettings.HasValidLicense);

            // HasValidLicense has no empty state to test, so its entry is added whatever its
            // value.
            keyValues.Add(new DataEntry("Workstation.StateValues.HasValidLicense", workerSettings.HasValidLicense));

            // Int
            Obrotro.Cds.CdsUtilities.Log.TraceMsg(
                "ConfigurationManagerService.ProcessWorkerSettings() - Received LicenseServerPort '{0}' from controller",
                workerSettings.LicenseServerPort);

            // LicenseServerPort is stored as received, and zero is added like any other number.
            keyValues.Add(new DataEntry("Workstation.StateValues.LicenseServerPort", workerSettings.LicenseServerPort));
                       
            // All values initialized - pass them to cache:
            workerStateCache.SetData(keyValues);
            
        }

    }
}
