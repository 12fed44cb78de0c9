/*
 * Holds a dotted data key, rejects the characters that data queries treat as pattern syntax, and
 * compares and hashes by the exact key text. The key is split into parts only when parts are first
 * read, and that split is then cached.
 */
using System;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    internal class DataKey : IEquatable<DataKey>
    {
        /// <summary>
        /// These are the wildcard and alternative characters DataQuery parses, as in "a.(b|c).*",
        /// so a key can never be read as a pattern.
        /// </summary>
        private static readonly char[] m_reservedChar = { '*', '(', ')', '|' };
        private string m_stringRepresentation;
        private string[] m_keyParts;

        public DataKey(string key)
        {
            if (key == null)
                throw new System.ArgumentNullException("key");

            ThrowIfInvalid(key);

            m_stringRepresentation = key;
        }

        private string[] GetKeyParts()
        {
            if (this.m_keyParts == null)
            {
                // Empty entries are kept, unlike DataQuery's split, so "a..b" gives three parts:
                // "a", "", "b".
                this.m_keyParts = m_stringRepresentation.Split('.');
            }

            return m_keyParts;
        }

        private static void ThrowIfInvalid(string pattern)
        {
            if (pattern.IndexOfAny(m_reservedChar) != -1)
            {
                // For example, a key containing '|' fails with the base text followed by
                // '*','(',')','|'.
                System.Text.StringBuilder sb = new System.Text.StringBuilder("Key should not contains reserved characters");
                for (int i = 0; i < m_reservedChar.Length; i++)
                {
                    sb.AppendFormat("'{0}'", m_reservedChar[i]);
                    if (i != m_reservedChar.Length - 1)
                        sb.Append(',');
                }
                throw new FormatException(sb.ToString());
            }
        }

        public string this[int index]
        {
            get
            {
                return GetKeyParts()[index];
            }
        }

        public int Length
        {
            get
            {
                return GetKeyParts().Length;
            }
        }


        #region Typecasting
        /// <summary>
        /// Converting a string runs the same checks, so a null string or one with a reserved
        /// character throws here.
        /// </summary>
        public static implicit operator DataKey(string key)
        {
            return new DataKey(key);
        }

        public static explicit operator string(DataKey key)
        {
            if (key == null)
                throw new System.ArgumentNullException("key");
            return key.m_stringRepresentation;
        }
        #endregion

        #region Comparison/Hashing

        public override string ToString()
        {
            return m_stringRepresentation;
        }

        public override int GetHashCode()
        {
            // This hash and Equals both use the full key text, so two keys with the same text
            // match as dictionary keys.
            return m_stringRepresentation.GetHashCode();
        }

        public bool Equals(DataKey other)
        {
            if (other == null)
                return false;
            else
                return m_stringRepresentation.Equals(other.m_stringRepresentation);
        }
        #endregion
    }
}
