using System;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// This encapsulates a key value pair which is the fundamental unit of 
    /// data in the Dynamic Data Store.
    /// </summary>
    public class DataEntry
    {
        /// <summary>
        /// This is the worker's key which defines its hierarchy within the DDS.
        /// </summary>
        private DataKey m_key;
        
        /// <summary>
        /// This is the data that is stored in the worker's node.
        /// </summary>
        private Object m_dataValue;

        /// <summary>
        /// Creates a value for a specific key in the DDS.
        /// </summary>
        /// <param name="key">Specifies the data store location of this dataValue.</param>
        /// <param name="dataValue">Specifies the data that is associated with this key</param>
        public DataEntry(String key, Object dataValue)
        {
            // Both parts are required; the tree has no way to store a null value or a keyless
            // entry.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (dataValue == null)
            {
                throw new ArgumentNullException("dataValue");
            }

            m_key = new DataKey(key);
            m_dataValue = dataValue;
        }

        internal DataKey Key
        {
            get
            {
                return m_key;
            }

            set
            {
                if (null == value)
                    throw new ArgumentNullException("value", "Key in DataEntry cannot be null");
                m_key = value;
            }          
        }

        internal Object Value
        {
            get
            {
                return m_dataValue;
            }

            set
            {
                // This checks the stored value and not the new one, so a null can be assigned here
                // while the stored value is set.
                if (m_dataValue == null)
                {
                    throw new ArgumentNullException("value");
                }
                m_dataValue = value;
            }
        }

        /// Compares two DataEntries and checks if they are exactly equal.  This means checking both the key and data.
        public override bool Equals(object obj)
        {
            DataEntry entry = obj as DataEntry;

            if (null == entry)
                return false;

            // Value equality of the payload is used, so two entries with equal data and key are
            // equal even as different objects.
            return m_key.Equals(entry.m_key) && m_dataValue.Equals(entry.m_dataValue);
        }

        /// <summary>
        /// Return the bitwise or of the keys hash code and the data hash code.
        /// </summary>
        /// <returns>The result of this.Key.GetHashCode() | this.Value.GetHashCode().</returns>
        public override int GetHashCode()
        {
            // OR-ing the hashes pushes them toward all bits set, so many different entries share a
            // hash.
            return m_key.GetHashCode() | m_dataValue.GetHashCode();
        }
    }
}
