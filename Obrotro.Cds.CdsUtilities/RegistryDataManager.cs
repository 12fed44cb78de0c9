using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Obrotro.Cds.CdsUtilities
{
    using Microsoft.Win32;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Security.Permissions;

    /// <summary>
    /// Provides methods to get and set the node in the xml document with the help of the registry values.
    /// </summary>
    public class RegistryDataManager : IDisposable
    {
        private IRegistryKey m_registryKey = null;
        private List<IRegistryKey> m_monitorKeys = null;
        private object m_monitorLock = null;

        /// <summary>
        /// Instantiates a new instance of the RegistryDataManager class.
        /// </summary>
        public RegistryDataManager() : this(new Win32Registry().LocalMachine)
        {
        }

        /// <summary>
        /// Instantiates a new instance of the RegistryDataManager class by using the registry hive passed in.
        /// </summary>
        /// <param name="registryKey">The registry hive to query for keys and values.</param>
        public RegistryDataManager(IRegistryKey registryKey)
        {
            // Monitor keys are tracked so that Dispose can abort waits that are blocked on other
            // threads.
            m_monitorKeys = new List<IRegistryKey>();
            m_monitorLock = new object();
            m_registryKey = registryKey;
        }

        /// <summary>
        /// Gets the registry values and updates the element in xml doc specified by xpath.
        /// Above details are specified by the structure RegistryKeyXmlPathStruct. 
        /// If there are no values in the registry for the specified RegistryKeyPath, the element is not created.
        /// </summary>
        /// <param name="doc">The xml document where the elements are created.</param>
        /// <param name="xmlElemUtility">The xml element utility that is used to create elements in the xml document.</param>
        /// <param name="regKeyXmlPath">The structure containing the details of registry path, XPath and data type.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification="IXPathNavigable cannot be used here")]
        public void PopulateXmlElementInDoc(RegistryKeyXmlPathStruct regKeyXmlPath, XmlDocument doc, XmlElementUtility xmlElemUtility)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");
            if (xmlElemUtility == null)
                throw new ArgumentNullException("xmlElemUtility");
            // Empty paths are rejected up front, because GetRegistryValue splits the path at its
            // last backslash.
            if (regKeyXmlPath.IsEmpty())
                throw new System.ArgumentException("The structure is empty - members are set to empty strings.", "regKeyXmlPath");
            if (xmlElemUtility.IsEmpty())
                throw new System.ArgumentException("The member variables of this object are set to empty strings.", "xmlElemUtility");

            // A null result means the key or value is missing, unreadable or of the wrong kind. In
            // every case no element is created.
            string[] values = this.GetRegistryValue(regKeyXmlPath.RegistryKeyPath, regKeyXmlPath.XmlNodeValueType);
            if (values == null)
                return; 

            CreateTheElements(doc, xmlElemUtility, regKeyXmlPath, values);
        }

        /// <summary>
        /// This method internally calls PopulateXmlElementInDoc(...) repeatedly for the passed array of structures.
        /// Please read the description for that method for more details.
        /// </summary>
        /// <param name="regKeyXmlPathCollection">The registry information.</param>
        /// <param name="doc">Xml document where elements are created.</param>
        /// <param name="xmlElemUtility">An Xml element utility which is used to create elements in the Xml document.</param>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification="IXPathNavigable cannot be used here")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        public void PopulateXmlElementCollectionInDoc(RegistryKeyXmlPathStruct[] regKeyXmlPathCollection, XmlDocument doc, XmlElementUtility xmlElemUtility)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");
            if (xmlElemUtility == null)
                throw new ArgumentNullException("xmlElemUtility");
            if (regKeyXmlPathCollection == null)
                throw new ArgumentNullException("regKeyXmlPathCollection");
            if (xmlElemUtility.IsEmpty())
                throw new System.ArgumentException("The member variables of this object are set to empty strings.", "xmlElemUtility");
 
            // All structures are validated before any registry read, so bad input throws before
            // the document is touched.
            foreach (RegistryKeyXmlPathStruct structure in regKeyXmlPathCollection)
            {
                if (structure.IsEmpty())
                    throw new ArgumentException("One of the structures in the array is empty - member/s of the structure are set to empty string/s.", "regKeyXmlPathCollection");
            }

            IList<string[]> values = new List<string[]>();
            bool allValuesFound = true;
            // The collection is all or nothing: if any value is missing, nothing is written, and
            // the document is never half-populated from the registry.
            foreach (RegistryKeyXmlPathStruct structure in regKeyXmlPathCollection)
            {
                string[] value = this.GetRegistryValue(structure.RegistryKeyPath, structure.XmlNodeValueType);
                if (value == null)
                {
                    allValuesFound = false;
                    break;
                }
                values.Add(value);
            }

            if (allValuesFound)
            {
                int index = 0;
                foreach (RegistryKeyXmlPathStruct structure in regKeyXmlPathCollection)
                {
                    // values[index] lines up with the structure of the same index, because both
                    // loops walk the same array in the same order.
                    CreateTheElements(doc, xmlElemUtility, structure, values[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// This method waits for a change in the specified registry path.
        /// </summary>
        /// <param name="registryPath">The registry path to monitor for changes.</param>
        /// <returns>true if a key was changed; false if monitoring was aborted or the key does not exist.</returns>
        public bool WaitForRegistryChange(string registryPath)
        {
            IRegistryKey monitorKey;
            lock (m_monitorLock)
            {
                if (m_registryKey == null) { return false; }
                // The key is registered under the lock so that a concurrent Dispose either sees it
                // and aborts its wait, or has already nulled m_registryKey and this returns false.
                monitorKey = m_registryKey.OpenSubKey(registryPath);
                if (monitorKey == null) { return false; }
                m_monitorKeys.Add(monitorKey);
            }

            // This blocks, outside the lock, until a value under the key or its subtree changes,
            // or until Dispose aborts the wait.
            bool returnValue = monitorKey.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange);
            lock (m_monitorLock)
            {
                // The Contains check guards against disposing or removing the key twice.
                if (m_monitorKeys.Contains(monitorKey))
                {
                    monitorKey.Dispose();
                    m_monitorKeys.Remove(monitorKey);
                }
            }
            return returnValue;
        }

        private string[] GetRegistryValue(string registryPath, NodeType nodeValueType)
        {
            // The text after the last backslash is the value name and the rest is the key path;
            // for example, "Soft\\App\\Port" gives key "Soft\\App" and value "Port". A path with
            // no backslash makes location -1, and Substring then throws.
            int location = registryPath.LastIndexOf('\\');
            string keyPath = registryPath.Substring(0, location);
            string keyName = registryPath.Substring(location + 1);
            string[] registryValues = null;

            IRegistryKey key = null;
            try
            {
                key = m_registryKey.OpenSubKey(keyPath);
                if (key == null)
                {
                    return null;
                }

                // The kind is read before the value so that each NodeType below can reject
                // registry types it cannot convert.
                RegistryValueKind registryValueKind = key.GetValueKind(keyName);

                object registryObj = key.GetValue(keyName);
                if (registryObj == null)
                {
                    return null;
                }

                switch (nodeValueType)
                {
                    case NodeType.IsString:                             //No need to check value type
                        registryValues = new string[] { registryObj.ToString() };
                        break;
                    case NodeType.IsBool:                               //Check for DWORD or QWORD registry type before proceeding
                        if (registryValueKind == RegistryValueKind.DWord || registryValueKind == RegistryValueKind.QWord)
                        {
                            // A DWORD unboxes as int and a QWORD as long; unboxing to the wrong
                            // type would throw InvalidCastException. XmlConvert writes "true" or
                            // "false".
                            bool regValue = ((registryValueKind == RegistryValueKind.DWord) ? (int)registryObj : (long)registryObj) != 0;   //non zero values are true, zero values are false
                            registryValues = new string[] { XmlConvert.ToString(regValue) };
                        }
                        // A bool or integer request against a non-numeric value leaves
                        // registryValues null, so the caller skips the element.
                        break;
                    case NodeType.IsMultiString:
                        byte[] regObj = registryObj as byte[];
                        switch (registryValueKind)
                        {
                            case RegistryValueKind.Binary:
                                {
                                    string regObjStr = System.Text.Encoding.Unicode.GetString(regObj);
                                    // REG_BINARY is read as UTF-16 text made of NUL-separated
                                    // strings; empty entries are dropped, so a double-NUL
                                    // terminator adds nothing.
                                    registryValues = regObjStr.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                                    break;
                                }
                            case RegistryValueKind.MultiString:
                                {
                                    registryValues = (string[])registryObj;
                                    break;
                                }
                            case RegistryValueKind.String:
                                {
                                    registryValues = new string[] { (string)registryObj };
                                    break;
                                }
                            default:
                                {
                                    // regObj is only non-null when the value came back as a byte
                                    // array; any other object is written through ToString.
                                    if (regObj != null)
                                    {
                                        string regObjStr = System.Text.Encoding.Unicode.GetString(regObj);
                                        registryValues = regObjStr.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                                    }
                                    else
                                    {
                                        registryValues = new string[] { registryObj.ToString() };
                                    }
                                    break;
                                }
                        }
                        break;
                    case NodeType.IsInteger:                            //Check for DWORD or QWORD registry type before proceeding
                        if (registryValueKind == RegistryValueKind.DWord || registryValueKind == RegistryValueKind.QWord)
                        {
                            registryValues = new string[] { registryObj.ToString() };
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (System.Security.SecurityException secEx)
            {
                Log.TraceErr("Registry key read failed. Security Exception : {0} for {1}", secEx.Message, keyPath);
            }
            catch (System.IO.IOException ioEx)
            {
                Log.TraceErr("Registry key read failed. I/O Exception : {0} for {1}", ioEx.Message, keyPath);
            }
            catch (System.UnauthorizedAccessException uAccEx)
            {
                Log.TraceErr("Registry key read failed. Unauthorized Access Exception : {0} for {1}", uAccEx.Message, keyPath);
            }
            finally
            {
                if (key != null)
                {
                    // The key is closed on every path, including the early null returns.
                    key.Close();
                }
            }

            return registryValues;
        }

        /// <summary>
        /// For non-multi-string types, only value[0] is used; a multi-string becomes one "value"
        /// child per entry, and an empty array creates the parent element with no children.
        /// </summary>
        private static void CreateTheElements(XmlDocument doc, XmlElementUtility xmlElemUtility, RegistryKeyXmlPathStruct regKeyXmlPath, string[] value)
        {
            if (regKeyXmlPath.XmlNodeValueType != NodeType.IsMultiString)
            {
                // XmlElementXpath is split on '/' into plain element names, not evaluated as
                // XPath.
                XmlElement element = xmlElemUtility.CreateNestedElementsInDocument(doc, regKeyXmlPath.XmlElementXpath.Split(new char[] { '/' }));

                if (element != null)
                {
                    element.InnerText = value[0];
                }
            }
            else
            {
                XmlElement element = xmlElemUtility.CreateNestedElementsInDocument(doc, regKeyXmlPath.XmlElementXpath.Split(new char[] { '/' }));

                if (element != null)
                {
                    List<NodeNameAndValuePair> nodeNameAndValueList = new List<NodeNameAndValuePair>();
                    foreach (string str in value)
                    {
                        nodeNameAndValueList.Add(new NodeNameAndValuePair("value", str));
                    }
                    if (nodeNameAndValueList.Count > 0)
                    {
                        xmlElemUtility.CreateAdjacentElementsAsChildNodes(element, new System.Collections.ObjectModel.ReadOnlyCollection<NodeNameAndValuePair>(nodeNameAndValueList), true);
                    }
                }
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Releases resources associated with this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases resources associated with this object.
        /// </summary>
        /// <param name="disposing">True if disposing from outside a finalizer. False otherwise</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The lock pairs with WaitForRegistryChange. Setting m_registryKey to null stops
                // new waits, and AbortWait releases threads already blocked. The monitor keys
                // themselves are disposed by those threads.
                lock (m_monitorLock)
                {
                    if (m_registryKey != null)
                    {
                        m_registryKey.Close();
                        m_registryKey = null;
                    }
                    foreach (IRegistryKey key in m_monitorKeys)
                    {
                        key.AbortWait();
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Wrapper for registry path of the setting, Xml element path for that setting, 
    /// value of the setting type(in Registry) and merge type (for config file) of the setting.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification="Equality or non-equality operators not required.")]
    public struct RegistryKeyXmlPathStruct
    {
        private string registryKeyPath;
        private string xmlElementXpath;
        private NodeType xmlNodeValueType;
        private MergeType xmlNodeMergeType;

        /// <summary>
        /// This constructor takes registry path as string, XML elements path as string and Node value type (enum), 
        /// assigns these members of this structure the corresponding values passed.
        /// In this constructor, merge type for node value will default to 'MergeType.Replace'.
        /// If you want to specify merge type other than 'Replace', then use the other overloaded constructor 
        /// which allows you to specify all the three parameters
        /// </summary>
        /// <param name="regKeyPath">the registry path</param>
        /// <param name="xmlElemXpath">the xml path of the node</param>
        /// <param name="xmlNodeType">the xml node value type</param>
        public RegistryKeyXmlPathStruct(string regKeyPath, string xmlElemXpath, NodeType xmlNodeType)
            : this(regKeyPath, xmlElemXpath, xmlNodeType, MergeType.Replace)
        {   }

        /// <summary>
        /// This constructor takes registry path as string, XML elements path as string, Node value type (enum)
        /// and merge type (enum), 
        /// and assigns these members of this structure the corresponding values passed.
        /// </summary>
        /// <param name="regKeyPath">the registry path</param>
        /// <param name="xmlElemXpath">the xml path of the node</param>
        /// <param name="xmlNodeType">the xml node value type</param>
        /// <param name="xmlMergeType">the merge type to be used when merging xml docs</param>
        public RegistryKeyXmlPathStruct(string regKeyPath, string xmlElemXpath, NodeType xmlNodeType, MergeType xmlMergeType)
        {
            this.registryKeyPath        = regKeyPath;
            this.xmlElementXpath        = xmlElemXpath;
            this.xmlNodeValueType       = xmlNodeType;
            this.xmlNodeMergeType       = xmlMergeType;
            // An undefined NodeType throws at construction, so GetRegistryValue never sees one.
            this.IsNodeTypeValid();
        }

        /// <summary>
        /// Read-only property that gets the registry path
        /// </summary>
        public string RegistryKeyPath
        { 
            get { return this.registryKeyPath;  }
        }

        /// <summary>
        /// Read-only property that gets the xml path of the node
        /// </summary>
        public string XmlElementXpath
        {
            get { return this.xmlElementXpath; }
        }

        /// <summary>
        /// Read-only property that gets the xml node value type
        /// </summary>
        public NodeType XmlNodeValueType
        {
            get { return this.xmlNodeValueType; }
        }

        /// <summary>
        /// Read-only property that gets the merge type to be used when merging xml docs
        /// </summary>
        public MergeType XmlNodeMergeType
        {
            get { return this.xmlNodeMergeType; }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId="System.ArgumentOutOfRangeException.#ctor(System.String,System.Object,System.String)", Justification="Exception message")]
        private void IsNodeTypeValid()
        {
            bool isValid = Enum.IsDefined(typeof(NodeType), this.xmlNodeValueType);
            if (isValid == false)
                throw new ArgumentOutOfRangeException("xmlNodeType", this.xmlNodeValueType, "The node type value is not in the range of the NodeType enum.");
        }

        /// <summary>
        /// This methods checks whether this structure is empty or not.
        /// </summary>
        /// <returns>true if the structure has empty members set to empty strings.</returns>
        public bool IsEmpty()
        {
            bool isEmpty = false;

            // Only the two paths count toward emptiness; the node and merge types are not checked.
            if (  ( String.IsNullOrEmpty(this.registryKeyPath)  == true) 
                ||( String.IsNullOrEmpty(this.xmlElementXpath)  == true)
               )
                isEmpty = true;

            return isEmpty;
        }

        /// <summary>
        /// This method returns a string representation for this structure, 
        /// which consists of field separated by a comma.
        /// [RegistryKeyPath, XmlNodePath, NodeValueType, NodeMergeType]
        /// </summary>
        /// <returns>String representation for this structure</returns>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}, {3}]", this.registryKeyPath, this.xmlElementXpath, this.xmlNodeValueType, this.xmlNodeMergeType);
        }
    }
}
