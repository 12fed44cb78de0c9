/*
 * Implements Active Directory support on System.DirectoryServices. It resolves objects by
 * distinguished name, GUID or SID, reads computer attributes, and builds or finds the OU that
 * holds a farm. Every lookup goes through the BindToObject overloads. Each overload tries a
 * serverless LDAP path, then the PDC's IP address, then the computer's domain name, and returns
 * null instead of throwing. Creating a farm runs in order: optionally add the OU under a
 * container, populate it with an SCP, a servers group and a registration container, then wrap the
 * OU in an ADFarm kept in m_farm, which Dispose releases.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices.ActiveDirectory;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.ADSupport
{
    internal class ADProvider : IADSupportProvider, IDisposable
    {
        /// <summary>
        /// Chars that are not allowed in the NETBIOS account name of a group.
        /// </summary>
        private static readonly List<char> invalidNetBiosChars = new List<char>(new char[] { '<', ':', '?', '\\', '"', '>', '/', '*', '|', ' ' });

        /// <summary>
        /// Holds the farm most recently produced through CreateADFarm by CreateFarm, FindFarmByGuid
        /// or FindFarmByDN; each such call replaces it, and Dispose(true) disposes and clears it.
        /// </summary>
        protected IADFarm m_farm;
        public IADFarm Farm
        {
            // Returns null until a create or find method has succeeded, and again after Dispose or
            // after CreateADFarm fails on a missing servers group.
            get { return m_farm; }
        }

        /// <summary>
        /// This MS defined enum type has no zero value. Do not try to add one.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "Consistency: MS Defined type")]
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", Justification = "Consistency: MS Defined type")]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "Consistency: MS Defined type")]
        internal enum ADS_GROUP_TYPE_ENUM
        {
            ADS_GROUP_TYPE_GLOBAL_GROUP = 0x00000002,
            ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = 0x00000004,
            /// <summary>
            /// Same value as the domain local flag, so both names map to 4 and converting the
            /// number back to a name cannot tell them apart.
            /// </summary>
            ADS_GROUP_TYPE_LOCAL_GROUP = 0x00000004,
            ADS_GROUP_TYPE_UNIVERSAL_GROUP = 0x00000008,
            /// <summary>
            /// The high bit; unchecked is needed because 0x80000000 exceeds int.MaxValue, so as an
            /// int it is negative (-2147483648). It is combined by OR with one of the scope flags
            /// above.
            /// </summary>
            ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000),
        }

        #region constructors/destructors

        public ADProvider()
        {
        }

        /// <summary>
        /// Runs only if Dispose was never called; it passes false so m_farm, a managed object that
        /// may already have been finalized, is left alone.
        /// </summary>
        ~ADProvider()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
     		GC.SuppressFinalize(this);
        }

        #endregion

        #region private IDisposable implementation

        /// <summary>
        /// With disposing false nothing is released; with true the farm is disposed and the field
        /// nulled, so a second Dispose call finds null and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_farm != null)
                {
                    m_farm.Dispose();
                    m_farm = null;
                }
            }
        }

        #endregion

        #region IADSupportProvider Members

        /// <summary>
        /// Reads dNSHostName, sAMAccountName and servicePrincipalName of the computer with the
        /// given SID, binding through the SID overload of BindToObject. Spns starts as an empty
        /// array so it is never null, and directory errors raised as COMException become
        /// ADSupportException with FailedToGetAttributes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021", MessageId = "0#",
            Justification = "Out parameter makes sense here")]
        public ComputerAttributes FindAttributesForComputerSid(SecurityIdentifier computerSid)
        {
            Log.TraceEntryExit("FindAttributesForComputerSid - Entry");

            ComputerAttributes computerAttributes = new ComputerAttributes();
            computerAttributes.Spns = new string[0];

            string theBindingPath = string.Format(
                CultureInfo.InvariantCulture, "{0}<SID={1}>", "LDAP://", BuildOctetString(computerSid));

            Log.TraceMsg("Using SID binding: {0}", theBindingPath);

            // Try SID Binding (may only work with Win 2003 RTM+)

            try
            {
                using (DirectoryEntry computer = BindToObject(computerSid))
                {
                    // Loads only the three attributes read below instead of the whole attribute
                    // cache.
                    computer.RefreshCache(new string[] { "dNSHostName", "sAMAccountName", "servicePrincipalName" });
                    computerAttributes.Dns = computer.Properties["dNSHostName"].Value.ToString();
                    computerAttributes.SamAccountName = computer.Properties["sAMAccountName"].Value.ToString();
                    // With several SPNs, Value is an object[]; each element is copied as a string
                    // into a new array of the same length.
                    object[] spnArray = computer.Properties["servicePrincipalName"].Value as object[];
                    if (spnArray != null)
                    {
                        computerAttributes.Spns = new string[spnArray.Length];
                        for (int i = 0; i < spnArray.Length; i++)
                        {
                            computerAttributes.Spns[i] = spnArray[i] as string;
                        }
                    }
                }
            }
            catch (COMException e)
            {
                Log.TraceMsg("FindAttributesForComputerSid:Error getting attributes from SID.COM Error {0}\n{1}", computerSid.Value, e);
                // The binding path is passed on so the exception shows which SID could not be
                // read.
                throw new ADSupportException(ADSupportError.FailedToGetAttributes, theBindingPath, e);
            }

            Log.TraceEntryExit("FindAttributesForComputerSid - Exit");
            return computerAttributes;
        }

        public SecurityIdentifier FindThisComputerSid()
        {
            // A null DN means the computer's DN could not be obtained; no directory bind is tried
            // and null is returned.
            string computerDN = UnsafeNativeMethods.ComputerDN;
            if (computerDN == null)
            {
                return null;
            }
            return FindObjectSid(computerDN);
        }

        public string FindThisComputerDN()
        {
            return UnsafeNativeMethods.ComputerDN;
        }

        /// <summary>
        /// Binds by DN, loads the full attribute cache and builds a SecurityIdentifier from the
        /// binary objectSid starting at offset 0. COM failures become ADSupportException with
        /// FailedToFindObjectSid, carrying the DN.
        /// </summary>
        internal SecurityIdentifier FindObjectSid(string objectDN)
        {
            if (objectDN == null)
            {
                throw new ArgumentNullException("objectDN");
            }

            SecurityIdentifier theComputerId = null;

            using (DirectoryEntry ou = BindToObject(objectDN))
            {
                try
                {
                    ou.RefreshCache();

                    theComputerId = new SecurityIdentifier(
                        (byte[])ou.Properties["objectSid"].Value, 0);
                }
                catch (COMException e)
                {
                    Log.TraceMsg("Object {0} not found for DN: {1}", objectDN, e);
                    throw new ADSupportException(ADSupportError.FailedToFindObjectSid, objectDN, e);
                }
            }

            return theComputerId;
        }

        /// <summary>
        /// Returns the object's objectGUID as text in the default hyphenated form.
        /// DisableStaleScpsForController uses this string as the CN of a controller's SCP, so the
        /// format it produces matters there.
        /// </summary>
        public string FindObjectGuid(string objectDN)
        {
            Log.TraceEntryExit("FindObjectGuid - Enter");

            if (objectDN == null)
            {
                throw new ArgumentNullException("objectDN");
            }

            string theGuid = null;

            using (DirectoryEntry entry = BindToObject(objectDN))
            {
                try
                {
                    // RefreshCache forces the bind, so a missing object shows up here as a
                    // COMException.
                    entry.RefreshCache();

                    // also available: entry.Properties["objectGUID"].Value
                    theGuid = entry.Guid.ToString();
                }
                catch (COMException e)
                {
                    Log.TraceMsg("Object {0} not found for DN: {1}", objectDN, e);
                    throw new ADSupportException(ADSupportError.FailedToFindObjectGuid, objectDN, e);
                }
            }

            Log.TraceEntryExit("FindObjectGuid - Exit");

            return theGuid;
        }

        /// <summary>
        /// Finds the distinguished name of the object with the given GUID.
        /// </summary>
        /// <param name="objectGuid">The GUID of the object</param>
        /// <returns>The distinguished name of the object</returns>
        public string FindObjectDN(string objectGuid)
        {
            Log.TraceEntryExit("FindObjectDN - Enter");

            if (objectGuid == null)
            {
                throw new ArgumentNullException("objectGuid");
            }

            string objectDN = null;

            // The string must parse as a Guid. new Guid throws FormatException for other text
            // before any bind is tried, and that exception is not converted.
            using (DirectoryEntry entry = BindToObject(new Guid(objectGuid)))
            {
                try
                {
                    entry.RefreshCache();
                    objectDN = entry.Properties["distinguishedName"].Value.ToString();
                    Log.TraceMsg("DN: {0}", objectDN);
                }
                catch (COMException e)
                {
                    Log.TraceMsg("Object {0} not found for Guid: {1}", objectGuid, e);
                    // Unlike the DN lookups, the GUID string goes only to the trace log, not into
                    // the exception.
                    throw new ADSupportException(ADSupportError.FailedToFindObjectDN, e);
                }
            }

            Log.TraceEntryExit("FindObjectDN - Exit");

            return objectDN;
        }

        #region CreateFarmOU new

        /// <summary>
        /// For an existing farm OU this will populate it with the required objects and ACLs for a farm.
        /// </summary>
        /// <param name="normalizedFarmDN">The DN of the farm OU</param>
        /// <param name="farmName">A NON-Unique TEXT string</param>
        /// <param name="progressCallback">Receives progress notifications</param>
        /// <returns>The farm</returns>
        public IADFarm CreateFarm(string normalizedFarmDN, string farmName,
            CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("ADSupport.CreateFarm - Enter");

            // Every failure, including ADSupportException from the steps below and the argument
            // check, is rethrown as ADSupportException with InvalidOperation and the original as
            // inner exception.
            try
            {
                // Null and empty both count as a missing argument.
                if (string.IsNullOrEmpty(normalizedFarmDN)) { throw new ArgumentNullException("normalizedFarmDN"); }

                Log.TraceMsg("FarmDN: {0}", normalizedFarmDN);

                Log.TraceMsg("Binding to Farm OU...");
                // The bound entry stays open and is handed to both PopulateFarmOU and
                // CreateADFarm.
                DirectoryEntry farmOU = BindToObject(normalizedFarmDN);
                Log.TraceMsg("Farm OU bound");

                Log.TraceMsg("Populating Farm OU...");
                // Runs before CreateADFarm, so an exception while populating leaves m_farm as it
                // was.
                PopulateFarmOU(farmOU, normalizedFarmDN, farmName, progressCallback);
                Log.TraceMsg("Farm OU populated");

                m_farm = CreateADFarm(farmOU);

                Log.TraceEntryExit("ADSupport.CreateFarm - Exit");
                return m_farm;
            }
            catch (Exception e)
            {
                Log.TraceMsg("Unexpected error occurred populating the farm OU\n{0}", e);
                throw new ADSupportException(ADSupportError.InvalidOperation, e);
            }
        }

        /// <summary>
        /// Creates a farm OU below the farm container OU and populates it.
        /// </summary>
        /// <param name="farmContainerDN">The DN of the farm container OU</param>
        /// <param name="ouName">A NON-Unique TEXT string</param>
        /// <param name="farmName">A NON-Unique TEXT string</param>
        /// <param name="progressCallback">Receives progress notifications</param>
        /// <returns>The farm</returns>
        public IADFarm CreateFarm(string farmContainerDN, string ouName, string farmName, CreateFarmProgressCallback progressCallback)
        {
            // Validates all three strings, creates or reuses the OU under the container, then
            // calls the other overload with the DN it returns. ADSupportException passes through
            // unchanged so the specific error is kept; any other exception becomes
            // InvalidOperation.
            try
            {
                if (string.IsNullOrEmpty(farmContainerDN)) { throw new ArgumentNullException("farmContainerDN"); }
                if (string.IsNullOrEmpty(ouName)) { throw new ArgumentNullException("ouName"); }
                if (string.IsNullOrEmpty(farmName)) { throw new ArgumentNullException("farmName"); }

                // Returns "OU=<ouName>,<container DN>" whether the OU was just added or already
                // existed. For example, ouName Farm1 under OU=Farms,DC=example,DC=com gives
                // OU=Farm1,OU=Farms,DC=example,DC=com.
                string normalizedFarmDN = CreateFarmOU(farmContainerDN, ouName, progressCallback);

                return CreateFarm(normalizedFarmDN, farmName, progressCallback);
            }
            catch (ADSupportException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ADSupportException(ADSupportError.InvalidOperation, e);
            }
        }

        #endregion

        #region FarmOU Retrieval Methods

        public virtual IADFarm FindFarmByGuid(string farmGuid)
        {
            if (string.IsNullOrEmpty(farmGuid)) { throw new ArgumentNullException("farmGuid"); }

            // Resolves the GUID to a DN through FindObjectDN, then binds again by that DN, so
            // lookup errors surface from FindObjectDN.
            DirectoryEntry farmOU = BindToObject(FindObjectDN(farmGuid));
            // Null here means none of the three bind paths worked.
            if (farmOU == null) { throw new ADSupportException(ADSupportError.InvalidBaseOU); }

            m_farm = CreateADFarm(farmOU);

            return m_farm;
        }

        /// <summary>
        /// Look up a base OU from a distinguished name (all the concrete classes implement
        /// this public interface).
        /// </summary>
        /// <param name="distinguishedName">The distinguished name of the base organizational (e.g. "OU=Farm,OU=Test,DC=example,DC=com")</param>
        /// <returns>IADFarm</returns>
        public virtual IADFarm FindFarmByDN(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName)) { throw new ArgumentNullException("distinguishedName"); }

            // Binding is a little different in the hierarchy, but this is the standard way of doing it.
            DirectoryEntry farmOU = BindToObject(distinguishedName);
            // BindToObject reports failure by returning null rather than throwing, so this check
            // is where a missing OU turns into InvalidBaseOU.
            if (farmOU == null) { throw new ADSupportException(ADSupportError.InvalidBaseOU); }

            m_farm = CreateADFarm(farmOU);

            return m_farm;
        }

        #region BindToObject methods

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Behaviour dictates null is returned in any error case")]
        public DirectoryEntry BindToObject(string objectDN)
        {
            Log.TraceEntryExit("BindToObject (DN) - Enter");

            DirectoryEntry farmOU = null;

            #region try to create it locally

            try
            {
                string defaultPath = "LDAP://" + objectDN;
                Log.TraceMsg("Binding to AD object with default path: {0}", defaultPath);
                farmOU = new DirectoryEntry(defaultPath);
                // DirectoryEntry binds lazily, so RefreshCache is what contacts the directory.
                // Without it a bad path would still yield a non-null entry and the fallbacks below
                // would never run.
                farmOU.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                // Reset so the PDC attempt runs; if the constructor succeeded but RefreshCache
                // failed, that unbound entry is dropped.
                farmOU = null;
            }

            #endregion

            #region try to create it via PDC

            if (farmOU == null)
            {
                try
                {
                    string pdcPath = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/{2}", "LDAP://", pdcPath, objectDN);

                    Log.TraceMsg("Binding to AD object with PDC path: {0}", path);

                    farmOU = new DirectoryEntry(path);
                    farmOU.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    farmOU = null;
                }
            }
            #endregion

            #region try to create it via domain

            if (farmOU == null)
            {
                try
                {
                    string domainDN = Domain.GetComputerDomain().Name;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/{2}", "LDAP://", domainDN, objectDN);

                    Log.TraceMsg("Binding to AD object with domain path: {0}", path);

                    farmOU = new DirectoryEntry(path);
                    farmOU.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    farmOU = null;
                }
            }

            #endregion

            if (farmOU != null)
            {
                Log.TraceMsg("Farm OU successfully bound");
            }
            else
            {
                Log.TraceMsg("Farm OU was not found");
            }

            Log.TraceEntryExit("BindToObject (DN) - Exit");

            return farmOU;
        }

        /// <summary>
        /// Uses the same three-step fallback as the DN overload, but each path uses the ADSI
        /// &lt;GUID=...&gt; form with the GUID in hyphenated "D" format. The object is therefore
        /// found without knowing where it sits in the tree.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Behaviour dictates null is returned in any error case")]
        public DirectoryEntry BindToObject(Guid objectGuid)
        {
            Log.TraceEntryExit("BindToObject (Guid) - Enter");

            DirectoryEntry theEntry = null;

            string guidString = objectGuid.ToString("D");

            #region try to create it locally

            try
            {
                string defaultPath = string.Format(
                    CultureInfo.InvariantCulture, "{0}<GUID={1}>", "LDAP://", guidString);

                Log.TraceMsg("Binding to object with default path: {0}", defaultPath);

                theEntry = new DirectoryEntry(defaultPath);
                theEntry.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                theEntry = null;
            }

            #endregion

            #region try to create it via PDC

            if (theEntry == null)
            {
                try
                {
                    string pdcPath = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/<GUID={2}>", "LDAP://", pdcPath, guidString);

                    Log.TraceMsg("Binding to object with PDC path: {0}", path);

                    theEntry = new DirectoryEntry(path);
                    theEntry.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    theEntry = null;
                }
            }

            #endregion

            #region try to create it via domain

            if (theEntry == null)
            {
                try
                {
                    string domainDN = Domain.GetComputerDomain().Name;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/<GUID={2}>", "LDAP://", domainDN, guidString);

                    Log.TraceMsg("Binding to object with domain path: {0}", path);

                    theEntry = new DirectoryEntry(path);
                    theEntry.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    theEntry = null;
                }
            }

            #endregion

            if (theEntry != null)
            {
                Log.TraceMsg("Object successfully bound");
            }
            else
            {
                Log.TraceMsg("Object was not found");
            }

            Log.TraceEntryExit("BindToObject (Guid) - Exit");

            return theEntry;
        }

        /// <summary>
        /// Reports the isCriticalSystemObject attribute of the object, treating an absent attribute
        /// as false.
        /// </summary>
        public bool IsCriticalSystemObject(string objectDN)
        {
            Log.TraceEntryExit("IsCriticalSystemObject - Enter");

            bool result = false;

            using (DirectoryEntry entry = BindToObject(objectDN))
            {
                // Loads all attributes so the Contains check below can see isCriticalSystemObject
                // when it is set.
                entry.RefreshCache();

                if (entry.Properties.Contains("isCriticalSystemObject"))
                {
                    Log.TraceMsg("IsCriticalSystemObject property found");
                    result = (bool)entry.Properties["isCriticalSystemObject"].Value;
                }
                else
                {
                    Log.TraceMsg("IsCriticalSystemObject property not found");
                    result = false;
                }
            }

            Log.TraceMsg("Returning value: {0}", result);
            Log.TraceEntryExit("IsCriticalSystemObject - Exit");

            return result;
        }

        /// <summary>
        /// True when the object's objectClass values include "domain", which is the case for a
        /// domain's root object but not for the OUs or containers beneath it.
        /// </summary>
        public bool IsDomainRoot(string objectDN)
        {
            Log.TraceEntryExit("IsDomainRoot - Enter");

            bool result;

            using (DirectoryEntry entry = BindToObject(objectDN))
            {
                entry.RefreshCache();
                // objectClass is multi-valued, e.g. top, domain, domainDNS, so Contains searches
                // the whole list rather than only the most specific class.
                result = (((PropertyValueCollection)entry.Properties["objectClass"]).Contains("domain"));
            }

            Log.TraceMsg("Returning value: {0}", result);
            Log.TraceEntryExit("IsDomainRoot - Exit");

            return result;
        }

        /// <summary>
        /// Uses no instance state, so it is static. It follows the same three-path fallback as the
        /// other overloads, using &lt;SID=hex&gt; built by BuildOctetString.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Behaviour dictates null is returned in any error case")]
        private static DirectoryEntry BindToObject(SecurityIdentifier objectSid)
        {
            Log.TraceEntryExit("BindToObject (Sid) - Enter");

            DirectoryEntry theEntry = null;

            // Built once and reused for all three paths.
            string sidString = BuildOctetString(objectSid);

            #region try to create it locally

            try
            {
                string defaultPath = string.Format(
                    CultureInfo.InvariantCulture, "{0}<SID={1}>", "LDAP://", sidString);

                Log.TraceMsg("Binding to object with default path: {0}", defaultPath);

                theEntry = new DirectoryEntry(defaultPath);
                theEntry.RefreshCache();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Default binding path failed\n{0}", e);
                theEntry = null;
            }

            #endregion

            #region try to create it via PDC

            // If we're trying to mess with a computer object then we shouldn't expect it to be local
            if (theEntry == null)
            {
                // now have a go on the PDC server
                try
                {
                    string pdcPath = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/<SID={2}>", "LDAP://", pdcPath, sidString);

                    Log.TraceMsg("Binding to object with PDC path: {0}", path);

                    theEntry = new DirectoryEntry(path);
                    theEntry.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PDC binding path failed\n{0}", e);
                    theEntry = null;
                }
            }
            #endregion

            #region try to create it via domain

            if (theEntry == null)
            {
                // finally have a go just using the computer domain
                try
                {
                    string domainDN = Domain.GetComputerDomain().Name;

                    string path = string.Format(
                        CultureInfo.InvariantCulture, "{0}{1}/<SID={2}>", "LDAP://", domainDN, sidString);

                    Log.TraceMsg("Binding to object with domain path: {0}", path);

                    theEntry = new DirectoryEntry(path);
                    theEntry.RefreshCache();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Domain specific binding path failed\n{0}", e);
                    theEntry = null;
                }


            }

            #endregion

            if (theEntry != null)
            {
                Log.TraceMsg("Object successfully bound");
            }
            else
            {
                Log.TraceMsg("Object was not found");
            }

            Log.TraceEntryExit("BindToObject (Sid) - Exit");

            return theEntry;
        }
        #endregion
        #endregion
        #endregion

        #region CreateFarmOU helpers

        /// <summary>
        /// Adds OU=&lt;name&gt; under the container through the PDC and returns the new OU's DN. An
        /// existing OU is reported as Skipping and treated as success; any other error reports
        /// Failure and is rethrown. progressCallback is invoked directly here, so it must be
        /// non-null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static string CreateFarmOU(string farmContainerDN,
            string farmFriendlyName, CreateFarmProgressCallback progressCallback)
        {
            // The container is addressed through the PDC, so the existence check and the add both
            // go to that controller.
            string farmContainerOUAdsPath = "LDAP://" + LookupPdcIPAddress() + "/" + farmContainerDN;
            string farmOURelativeDN = "OU=" + farmFriendlyName;
            // Serverless form of the new OU's path, used only for the Information progress
            // message.
            string farmOUAdsPath = "LDAP://" + farmOURelativeDN + "," + farmContainerDN;

            DirectoryEntry containerOU = null;
            DirectoryEntry farmOU = null;

            // Each step reports CreatingObject with the relative name, then Information with the
            // path, then Success, Skipping or Failure.
            progressCallback(ProgressAction.CreatingObject, farmOURelativeDN);
            progressCallback(ProgressAction.Information, farmOUAdsPath);

            // Checked before any change, so a wrong container DN fails with InvalidBaseOU and
            // nothing is created.
            if (!DirectoryEntry.Exists(farmContainerOUAdsPath))
            {
                throw new ADSupportException(ADSupportError.InvalidBaseOU);
            }

            string farmNormalizedDN = farmOURelativeDN + "," + farmContainerDN;

            using (containerOU = new DirectoryEntry(farmContainerOUAdsPath))
            {
                // create the OU and populate its properties
                try
                {
                    Log.TraceMsg("Adding Farm OU...");
                    // The using block disposes the new entry right away; CreateFarm binds the OU
                    // again by DN.
                    using (farmOU = containerOU.Children.Add(farmOURelativeDN, "organizationalUnit"))
                    {
                        farmOU.CommitChanges();
                        Log.TraceMsg("Farm OU added");
                        progressCallback(ProgressAction.Success, string.Empty);
                    }
                }
                catch (DirectoryServicesCOMException e)
                {
                    // ErrorCode carries the HRESULT. Only the object-exists code is tolerated, so
                    // a rerun against an existing OU continues.
                    if (e.ErrorCode != ADSupportConstants.ObjectAlreadyExists) // "OU already exists" error code
                    {
                        progressCallback(ProgressAction.Failure, string.Empty);
                        throw;
                    }
                    else
                    {
                        Log.TraceMsg("Farm OU already exists");
                        // Only looks the existing OU up; the entry is not used further, and the
                        // returned DN is built from the inputs alone.
                        farmOU = containerOU.Children.Find(farmOURelativeDN);
                        progressCallback(ProgressAction.Skipping, string.Empty);
                    }
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Error occurred creating Farm OU\n{0}", e);
                    progressCallback(ProgressAction.Failure, string.Empty);
                    throw;
                }
            }
            return farmNormalizedDN;
        }

        /// <summary>
        /// Adds the three farm objects in a fixed order: SCP, servers group, registration
        /// container. An SCP failure is reported through the callback but not thrown, so the other
        /// two still run. Failures in the group or container propagate and stop the sequence.
        /// </summary>
        private void PopulateFarmOU(DirectoryEntry farmOU, string farmOUNormalizedDN,
            string farmName, CreateFarmProgressCallback progressCallback)
        {
            CreateFarmScp(farmOU, farmOUNormalizedDN, farmName, progressCallback);
            CreateServersGroup(farmOU, farmOUNormalizedDN, progressCallback);
            CreateRegistrationServicesContainer(farmOU, farmOUNormalizedDN, progressCallback);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void CreateFarmScp(DirectoryEntry farmOU, string farmOUNormalizedDN,
            string farmName, CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateFarmScp - Enter");

            // Existence is checked on the PDC path, while a new SCP is added through the farm OU
            // entry passed in.
            string farmScpAdsPath = "LDAP://" + LookupPdcIPAddress() + "/" +
                "CN=Farm SCP" + "," + farmOUNormalizedDN;

            DirectoryEntry farmScp = null;

            try
            {
                Callback(progressCallback, ProgressAction.CreatingObject, "CN=Farm SCP");
                Callback(progressCallback, ProgressAction.Information, farmScpAdsPath);

                // create or bind to the SCP
                Log.TraceMsg("Does Farm SCP exist?");
                // A new SCP is added and committed at once, and its keywords are written in a
                // second commit below. An existing SCP is only bound, and its keywords are then
                // verified.
                if (!DirectoryEntry.Exists(farmScpAdsPath))
                {
                    Log.TraceMsg("No");
                    Log.TraceMsg("Creating Farm SCP...");
                    farmScp = farmOU.Children.Add("CN=Farm SCP", "serviceConnectionPoint");
                    farmScp.CommitChanges();
                    Log.TraceMsg("Farm SCP created");
                }
                else
                {
                    Log.TraceMsg("Yes");
                    Log.TraceMsg("Binding Farm SCP...");
                    // bind to existing entry
                    farmScp = new DirectoryEntry(farmScpAdsPath);
                    Log.TraceMsg("Farm SCP bound");
                    Callback(progressCallback, ProgressAction.Skipping, string.Empty);
                    Callback(progressCallback, ProgressAction.Verifying, "CN=Farm SCP");
                }

                // add/verify keyword values
                Log.TraceMsg("Creating/verifying keywords...");
                // keywords is multi-valued. Each required value is added only if missing, so
                // running this again on an existing SCP adds nothing twice.
                PropertyValueCollection keywords = farmScp.Properties["keywords"];

                // The farm name keyword is a fixed prefix followed by farmName, so two farms with
                // the same name carry the same keyword.
                string farmNameKeyword = "XDFarm:" + farmName;

                List<object> valuesToAdd = new List<object>();

                if (!keywords.Contains("54AFB4D3-4736-881E-421C4DA1EAAC")) { valuesToAdd.Add("54AFB4D3-4736-881E-421C4DA1EAAC"); }
                if (!keywords.Contains("XenDesktop")) { valuesToAdd.Add("XenDesktop"); }
                if (!keywords.Contains(farmNameKeyword)) { valuesToAdd.Add(farmNameKeyword); }

                if (!keywords.Contains("CC071D3E-773B-A7C1-BC8979313FAE")) { valuesToAdd.Add("CC071D3E-773B-A7C1-BC8979313FAE"); }
                if (!keywords.Contains("Obrotro Systems Inc")) { valuesToAdd.Add("Obrotro Systems Inc"); }

                // write the farm property
                if (valuesToAdd.Count != 0)
                {
                    keywords.AddRange(valuesToAdd.ToArray());
                }

                // Committed even when nothing was added; for a new SCP this writes all five
                // values.
                farmScp.CommitChanges();
                Log.TraceMsg("Keywords verified");
                Callback(progressCallback, ProgressAction.Success, string.Empty);
            }
            catch (Exception e)
            {
                // Every error is swallowed after reporting Failure, so CreateFarm goes on to the
                // servers group even if the SCP is missing or incomplete.
                Log.TraceMsg("Error occurred creating/verfiying Farm SCP\n{0}", e);
                Callback(progressCallback, ProgressAction.Failure, string.Empty);
            }
            finally
            {
                if (farmScp != null)
                {
                    // unbind from the BindingHandle opened earlier
                    try
                    {
                        // Close is wrapped separately, so an error while releasing the entry does
                        // not escape the method.
                        farmScp.Close();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("Error occurred unbinding Farm SCP\n{0}", e);
                    }
                }
                Log.TraceEntryExit("CreateFarmScp - Exit");
            }
        }

        /// <summary>
        /// When a replacement group GUID is configured, no group is created, and the method reports
        /// whether that GUID resolves to a DN. Otherwise it creates CN=Controllers as a global
        /// security group with a NETBIOS-safe account name and a write rule for the current user,
        /// or binds to the existing group. Errors in that path propagate to CreateFarm.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CreateServersGroup(DirectoryEntry farmOU, string farmOUNormalizedDN,
            CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateServersGroup - Enter");

            Callback(progressCallback, ProgressAction.CreatingObject, "CN=Controllers");

            string existingServersGroupGuid = GetServersGroupGuid();
            // decide whether to grab one that's been configured manually
            if (!string.IsNullOrEmpty(existingServersGroupGuid))
            {
                Log.TraceMsg("Alternative 'Servers' security group has been configured. The default group will not be created");
                // Skipping is sent directly through the delegate, so this path needs a non-null
                // callback.
                progressCallback(ProgressAction.Skipping, "CN=Controllers");

                try
                {
                    // Used only to confirm that the configured group exists and to show its DN in
                    // the progress message.
                    string objectDN = FindObjectDN(existingServersGroupGuid);
                    Callback(progressCallback, ProgressAction.DefaultOverridden, objectDN);
                    Callback(progressCallback, ProgressAction.Success, "CN=Controllers");
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("Failed to find objectDN\n{0}", ex);
                    Log.TraceMsg("The security group represented by GUID '{0}' could not be found");
                    Callback(progressCallback, ProgressAction.DefaultOverriddenNotFound, existingServersGroupGuid);
                    // Reported as Failure but not thrown, so farm creation continues; CreateADFarm
                    // then throws InvalidBaseOUStructure if that group still cannot be bound.
                    Callback(progressCallback, ProgressAction.Failure, "CN=Controllers");
                }

                Log.TraceEntryExit("CreateServersGroup - Exit");
                return;
            }

            string serversGroupAdsPath = "LDAP://" + LookupPdcIPAddress() + "/" +
                "CN=Controllers" + "," + farmOUNormalizedDN;

            DirectoryEntry controllersGroup = null;

            try
            {
                Callback(progressCallback, ProgressAction.Information, serversGroupAdsPath);

                Log.TraceMsg("Does Servers Group exist?");
                if (!DirectoryEntry.Exists(serversGroupAdsPath))
                {
                    Log.TraceMsg("No");

                    Log.TraceMsg("Creating Servers Group...");

                    #region  try to create it
                    // generate a NETBIOS name from the OU name, minus the chars a NETBIOS name can't hold;
                    // if the name is already taken, further attempts are made with a generated name before failing

                    controllersGroup = farmOU.Children.Add("CN=Controllers", "group");

                    Log.TraceMsg("Creating group account (NETBIOS) name...");
                    // The account name is taken from the farm OU's ou attribute, not from the farm
                    // name passed to CreateFarm.
                    string name = farmOU.Properties["ou"].Value.ToString();
                    StringBuilder stripped = new StringBuilder();
                    foreach (char c in name)
                    {
                        if (!invalidNetBiosChars.Contains(c)) { stripped.Append(c); }
                    }

                    string saneName = stripped.ToString();

                    string netbiosName = saneName;

                    // Up to five commits: the first uses the stripped name, each retry a newly
                    // generated one. A name clash on attempts 1 to 4 leads to another try; a clash
                    // on the fifth, or any other directory error, reports Failure and rethrows.
                    for (int i = 1; i <= 5; i++)
                    {
                        try
                        {
                            Log.TraceMsg("Attempt: {0}. NETBIOS: {1}...", i, netbiosName);
                            controllersGroup.Properties["sAMAccountName"].Value = netbiosName;
                            // ADS_GROUP_TYPE_SECURITY_ENABLED (0x80000000) ORed with
                            // ADS_GROUP_TYPE_GLOBAL_GROUP (0x00000002) makes a global security group.
                            controllersGroup.Properties["groupType"].Value = ADSupportConstants.GlobalSecurityGroupType;
                            controllersGroup.CommitChanges();

                            Log.TraceMsg("Servers Group saved");
                            break;
                        }
                        catch (DirectoryServicesCOMException e)
                        {
                            if (e.ErrorCode == ADSupportConstants.ObjectAlreadyExists &&
                                i != 5)  // "name already exists" error code
                            {
                                Log.TraceMsg("NETBIOS name already exists - trying again");
                                // Always generated from saneName, not from the previous attempt,
                                // so each retry is saneName cut to at most nine characters plus
                                // six digits.
                                netbiosName = GenerateAccountName(saneName);
                            }
                            else
                            {
                                Log.TraceMsg("Error occurred setting the NETBIOS name of the Servers group\n{0}", e);
                                Callback(progressCallback, ProgressAction.Failure, string.Empty);
                                throw;
                            }
                        }
                    }

                    Log.TraceMsg("Saving group...");
                    controllersGroup.CommitChanges();
                    #region  grant the current user write access on the group
                    Log.TraceMsg("Adding 'WriteProperty' ACL for {0}", WindowsIdentity.GetCurrent().User);
                    // Limits the security descriptor that ObjectSecurity reads and writes to the
                    // DACL, so the change does not touch the owner or SACL.
                    controllersGroup.Options.SecurityMasks = SecurityMasks.Dacl;
                    ActiveDirectoryAccessRule currentUserWriteRule = new ActiveDirectoryAccessRule(
                        WindowsIdentity.GetCurrent().User,
                        ActiveDirectoryRights.WriteProperty,
                        AccessControlType.Allow);
                    // Allows the current account to write the group's properties, such as its
                    // members, after creation.
                    controllersGroup.ObjectSecurity.AddAccessRule(currentUserWriteRule);
                    #endregion
                    Log.TraceMsg("Saving group...");
                    controllersGroup.CommitChanges();

                    Log.TraceMsg("Servers Group created");
                    #endregion
                }
                else
                {
                    Log.TraceMsg("Yes");

                    Log.TraceMsg("Binding Servers Group...");
                    // bind to existing entry
                    controllersGroup = new DirectoryEntry(serversGroupAdsPath);
                    Log.TraceMsg("Servers Group bound");
                    Callback(progressCallback, ProgressAction.Skipping, string.Empty);
                    Callback(progressCallback, ProgressAction.Verifying, "CN=Controllers");

                    // no need to verify netbios name - it'll be the same regardless
                }
                // Reached on both the create path and the reuse path.
                Callback(progressCallback, ProgressAction.Success, string.Empty);
            }
            finally
            {
                if (controllersGroup != null)
                {
                    // unbind from the BindingHandle opened earlier
                    try
                    {
                        controllersGroup.Close();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("Error occurred unbinding the Servers Group\n{0}", e);
                    }
                }
                Log.TraceEntryExit("CreateServersGroup - Exit");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        internal static string GetServersGroupGuid()
        {
            // Reads the replacement group GUID from a subkey of the local machine hive; when the
            // subkey is missing there is no replacement and null is returned.
            IRegistryKey configuration = new Win32Registry().LocalMachine.OpenSubKey("Software\\Obrotro\\ADConfig");

            if (configuration == null) return null;

            return (string)configuration.GetValue("ControllersGroupGuid");
        }

        /// <summary>
        /// Builds an account name within the 15-character NETBIOS limit: six digits from the
        /// current tick count are appended to farmName cut to at most nine characters. For tick
        /// text ending ...1234567 the digits are 123456, so SalesFarmPrimary becomes
        /// SalesFarm123456.
        /// </summary>
        private static string GenerateAccountName(string farmName)
        {
            string randomChars = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
            randomChars = randomChars.Substring(randomChars.Length - 7, 6);
            // 15 minus the six digits leaves nine characters for the name. Shorter names are kept
            // whole, e.g. Farm gives Farm123456.
            if (farmName.Length > (15 - randomChars.Length))
            {
                farmName = farmName.Substring(0, (15 - randomChars.Length));
            }
            farmName += randomChars;
            return farmName;
        }

        /// <summary>
        /// Lets the creation steps run with a null callback; steps that call the delegate directly
        /// have no such guard.
        /// </summary>
        private static void Callback(CreateFarmProgressCallback progressCallback, ProgressAction action, string context)
        {
            if (progressCallback != null)
            {
                progressCallback(action, context);
            }
        }

        // build an octet string (as used to bind to specific SIDs)
        private static string BuildOctetString(SecurityIdentifier theId)
        {
            // Writes each byte of the binary SID as two uppercase hex digits with no separators,
            // e.g. bytes 01 05 00 give "010500". This is the form used inside <SID=...> bind
            // paths.
            byte[] bytes = new byte[theId.BinaryLength];
            theId.GetBinaryForm(bytes, 0);
            StringBuilder octets = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                octets.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return octets.ToString();
        }

        /// <summary>
        /// Keeps one live SCP per controller. It finds the controller's SCP under the current
        /// farm's container, searches for every SCP named with the controller's GUID, and clears
        /// url and serviceDnsName on each of the others. All errors, including the argument checks,
        /// are logged and swallowed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void DisableStaleScpsForController(string controllerDN, DirectoryEntry currentFarmScpContainer)
        {
            Log.TraceEntryExit("ADSupportADProvider.DisableStaleScpsForController - Entry");

            try
            {
                if (string.IsNullOrEmpty(controllerDN)) { throw new ArgumentNullException("controllerDN"); }
                if (currentFarmScpContainer == null) { throw new ArgumentNullException("currentFarmScpContainer"); }

                // the controller's computer guid. we need this to obtain the rest of the scp url.
                string controllerGuid = FindObjectGuid(controllerDN);
                string currentScpDN = null;

                if (controllerGuid != null)
                {
                    Log.TraceMsg("Obtaining DN for current controller SCP");

                    // The current SCP is named CN=<controller GUID>. Find throws if it is missing,
                    // which ends the method through the outer catch before any SCP is cleared.
                    using (DirectoryEntry currentFarmScpEntry = currentFarmScpContainer.Children.Find("CN=" + controllerGuid))
                    {
                        // Read from the bound entry so it can be compared with the DN of each
                        // search result.
                        currentScpDN = currentFarmScpEntry.Properties["distinguishedName"].Value.ToString();
                        Log.TraceMsg("DN for current controller SCP: {0}", currentScpDN);
                    }

                    // Without a search root, the searcher searches the default naming context of
                    // the domain, so matching SCPs under other farms' OUs are found too.
                    using (DirectorySearcher searcher = new DirectorySearcher())
                    {
                        searcher.PropertiesToLoad.Clear();
                        searcher.PropertiesToLoad.Add("distinguishedName");
                        // Produces e.g. (&(objectClass=serviceConnectionPoint)(name=<guid>)); the
                        // GUID text holds only hex digits and hyphens, so it needs no filter
                        // escaping.
                        searcher.Filter = string.Format(
                            CultureInfo.InvariantCulture,
                            "(&(objectClass=serviceConnectionPoint)(name={0}))",
                            controllerGuid);

                        Log.TraceMsg("Searching for SCPs: {0}", searcher.Filter);
                        SearchResultCollection searchResults = searcher.FindAll();

                        // With no results nothing is cleared and the method just logs and returns.
                        if (searchResults.Count == 0)
                        {
                            Log.TraceMsg("Couldn't find any controller SCPs in AD");
                        }
                        else
                        {
                            foreach (SearchResult result in searchResults)
                            {
                                try
                                {
                                    string stalescp = result.Properties["distinguishedName"][0].ToString();

                                    // Compared ignoring case, so a DN from the search that differs
                                    // from the current SCP's DN only in letter case is treated as
                                    // the current SCP and left alone.
                                    if (String.Compare(stalescp, currentScpDN, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    {
                                        Log.TraceMsg("Clearing stale SCP: {0}", stalescp);

                                        using (DirectoryEntry scpEntry = result.GetDirectoryEntry())
                                        {
                                            // Only attributes that are present are cleared; the
                                            // SCP object itself stays in the directory.
                                            if (scpEntry.Properties.Contains("url"))
                                            {
                                                scpEntry.Properties["url"].Clear();
                                            }
                                            if (scpEntry.Properties.Contains("serviceDnsName"))
                                            {
                                                scpEntry.Properties["serviceDnsName"].Clear();
                                            }
                                            scpEntry.CommitChanges();
                                            Log.TraceMsg("SCP cleared");
                                        }
                                    }
                                    else
                                    {
                                        Log.TraceMsg("Ignoring current SCP: {0}", stalescp);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure on one SCP is logged and the loop moves on to the
                                    // next.
                                    Log.TraceMsg("An error occurred clearing stale SCP: {0}", e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("An error occurred disabling stale controller SCPs\n{0}", e);
            }
            Log.TraceEntryExit("ADSupportADProvider.DisableStaleScpsForController - Exit");
        }

        /// <summary>
        /// Creates CN=RegistrationServices under the farm OU and grants the current user
        /// create-child and delete-child rights on it, or reports Skipping when it exists. Unlike
        /// the SCP step, errors are not caught here and reach CreateFarm. The callback is invoked
        /// directly and must be non-null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void CreateRegistrationServicesContainer(DirectoryEntry farmOU, string normalizedFarmOUDistinguishedName,
            CreateFarmProgressCallback progressCallback)
        {
            Log.TraceEntryExit("CreateRegistrationServicesContainer - Enter");

            string farmRegistrationServicesAdsPath = "LDAP://" + LookupPdcIPAddress() + "/" +
                "CN=RegistrationServices" + "," + normalizedFarmOUDistinguishedName;

            DirectoryEntry RegistrationServicesContainer = null;

            try
            {
                progressCallback(ProgressAction.CreatingObject, "CN=RegistrationServices");
                progressCallback(ProgressAction.Information, farmRegistrationServicesAdsPath);

                Log.TraceMsg("Does RegistrationServices container exist?");
                if (!DirectoryEntry.Exists(farmRegistrationServicesAdsPath))
                {
                    Log.TraceMsg("No");

                    Log.TraceMsg("Creating RegistrationServices container...");
                    // create the container
                    RegistrationServicesContainer = farmOU.Children.Add("CN=RegistrationServices", "container");
                    // The container is committed first; its DACL is then edited and committed in a
                    // second step.
                    RegistrationServicesContainer.CommitChanges();

                    RegistrationServicesContainer.Options.SecurityMasks = SecurityMasks.Dacl;
                    ActiveDirectoryAccessRule rule = new ActiveDirectoryAccessRule(
                        WindowsIdentity.GetCurrent().User,
                        ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild,
                        AccessControlType.Allow);
                    // Lets the current account add and remove objects inside this container later,
                    // without rights over the rest of the farm OU.
                    RegistrationServicesContainer.ObjectSecurity.AddAccessRule(rule);
                    RegistrationServicesContainer.CommitChanges();

                    Log.TraceMsg("RegistrationServices container created");
                }
                else
                {
                    Log.TraceMsg("Yes");
                    // An existing container's ACL is neither checked nor changed.
                    Log.TraceMsg("No further verification required");
                    progressCallback(ProgressAction.Skipping, string.Empty);
                    progressCallback(ProgressAction.Verifying, "CN=RegistrationServices");
                }

                progressCallback(ProgressAction.Success, string.Empty);
            }
            finally
            {
                if (RegistrationServicesContainer != null)
                {
                    // unbind from the BindingHandle opened earlier
                    try
                    {
                        RegistrationServicesContainer.Close();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("Error occurred unbinding Registration Services container\n{0}", e);
                    }
                }
                Log.TraceEntryExit("CreateRegistrationServicesContainer - Exit");
            }
        }
        #endregion

        #region CreateFarmOU helpers new

        /// <summary>
        /// We can't always rely on being able to resolve the hostname. 
        /// Obtains the Network IP address of the PDC of the computer's domain.
        /// </summary>
        /// <returns>The IP address of the PDC</returns>
        private static string LookupPdcIPAddress()
        {
            Log.TraceMsg("Obtaining IP address of PDC...");

            // Looked up again on each call; every creation step uses it to build its own
            // existence-check path.
            string pdcIpString = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;

            Log.TraceMsg("IP Address: {0}", pdcIpString);

            return pdcIpString;
        }

        #endregion

        /// <summary>
        /// Builds the ADFarm for an OU and stores it in m_farm. With a replacement group GUID
        /// configured, that group is bound by GUID and passed to ADFarm. If it cannot be bound,
        /// m_farm is cleared before InvalidBaseOUStructure is thrown.
        /// </summary>
        private IADFarm CreateADFarm(DirectoryEntry farmOU)
        {
            string serversGroupGuid = GetServersGroupGuid();

            if (serversGroupGuid != null)
            {
                // serversGroupGuid is the object guid of our advanced security group
                DirectoryEntry serversGroup = BindToObject(new Guid(serversGroupGuid));
                if (serversGroup == null)
                {
                    m_farm = null;
                    Log.TraceMsg("Redirected Servers security group could not be found");
                    throw new ADSupportException(ADSupportError.InvalidBaseOUStructure);
                }
                m_farm = new ADFarm(farmOU, this, serversGroup);
            }
            else
            {
                m_farm = new ADFarm(farmOU, this);
            }
            return m_farm;
        }

        /// <param name="ouDN">The fully normalized DN of the OU you are checking</param>
        /// <returns>True if this ouDN has a Farm SCP</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsOUFarmOU(string ouDN)
        {
            Log.TraceEntryExit("IsOUFarmOU - Enter");
            string path = "LDAP://" + "CN=Farm SCP," + ouDN;
            Log.TraceMsg("Checking path: {0}...", path);
            bool result = false;
            try
            {
                result = DirectoryEntry.Exists(path);
            }
            catch (Exception e)
            {
                Log.TraceMsg("Caught exception: {0}", e.Message);
            }
            Log.TraceEntryExit("IsOUFarmOU - Exit with result: {0}", result);
            return result;
        }

        /// <param name="ouDN">The fully normalized DN of the OU you wish to check the child of</param>
        /// <param name="childName">The proposed name of the OU</param>
        /// <returns>True if a child exists with this name already</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsChildDNInUse(string ouDN, string childName)
        {
            Log.TraceEntryExit("IsChildDNInUse - Enter");
            // childName goes into the path as given, so characters that DNs reserve must already
            // be escaped, for instance by NormaliseName. An error while checking is reported as
            // false, meaning not in use.
            string path = "LDAP://OU=" + childName + "," + ouDN;
            Log.TraceMsg("Checking path: {0}...", path);
            bool result = false;
            try
            {
                result = DirectoryEntry.Exists(path);
            }
            catch (Exception e)
            {
                Log.TraceMsg("Caught exception: {0}", e.Message);
            }
            Log.TraceEntryExit("IsChildDNInUse - Exit with result: {0}", result);
            return result;
        }

        /// <summary>
        /// Escapes DN special characters by putting a backslash before each one, e.g. "Sales, East"
        /// becomes "Sales\, East" and "A+B" becomes "A\+B". Other characters, including spaces, are
        /// copied unchanged.
        /// </summary>
        public string NormaliseName(string name)
        {
            StringBuilder output = new StringBuilder();

            foreach (char c in name)
            {
                switch (c)
                {
                    case ',':
                    case '\\':
                    case '/':
                    case ';':
                    case '+':
                    case '=':
                    case '#':
                    case '"':
                    case '>':
                    case '<':
                        // Only the backslash is added here; the character itself is appended after
                        // the switch for every character.
                        output.Append(@"\");
                        break;
                }

                output.Append(c);
            }

            return output.ToString();
        }
    }
}
