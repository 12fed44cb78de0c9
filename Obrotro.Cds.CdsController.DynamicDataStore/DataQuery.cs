using System;
using System.Collections.Generic;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// A dotted pattern whose parts may be "*" or an alternative list such as "(b|c)". Equality
    /// also compares the event key index and the opaque data (with Equals), so the same text with
    /// different opaque data is a distinct listener key.
    /// </summary>
    internal class DataQuery : IEquatable<DataQuery>
    {
        private int m_eventKeyElementIndex;
        private string m_stringRepresentation;
        private IList<DataQueryPart> m_queryParts;
        private object m_opaqueData;

        /// <summary>
        /// When an event is generated, this is the index of the query part of the data key
        /// that is used as a key to the event being raised. When an event with a data key with multiple
        /// query parts matches this data query, only one event is generated. If multiple sub queries
        /// were created using this data query, there will be multiple events generated.
        /// Eg. A listener registered for Event key index zero, with the Query 'a.(b|c).d' will NOT
        /// receive an event register with the data key 'a.b.d' and 'a.c.d' but will receive an event when
        /// the data key 'a.h.d' is registered.
        /// However, if the listener is registered for event key 1, the event will be generated when
        /// somebody registers an event 'x.b.d' and 'x.c.d', with the argument 'x' to the event.
        /// </summary>
        public int EventKeyElementIndex
        {
            get
            {
                return m_eventKeyElementIndex;
            }
        }
        
        private IList<DataQueryPart> QueryParts
        {
            get
            {
                if (this.m_queryParts == null)
                {
                    // Empty parts are dropped, so "a..b" has two parts, unlike DataKey, which
                    // keeps empty parts.
                    string[] result = m_stringRepresentation.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    this.m_queryParts = new DataQueryPart[result.Length];
                    for (int i = 0; i < result.Length; i++)
                    {
                        this.m_queryParts[i] = new DataQueryPart(result[i]);
                    }
                }
                return m_queryParts;
            }
        }

        public object OpaqueData
        {
            get { return m_opaqueData; }
        }

        #region Instance Related
        public DataQuery(int eventKeyIndex, string query, object opaqueData)
        {
            m_eventKeyElementIndex = eventKeyIndex;
            m_stringRepresentation = query;
            m_opaqueData = opaqueData;

            // An index of -1 passes this check and means no event key element; an index equal to
            // or past the part count throws.
            if (this.QueryParts.Count <= eventKeyIndex)
                throw new ArgumentOutOfRangeException("eventKeyIndex");
        }

        public DataQuery(string query)
            : this(-1, query, null)
        { }

        /// <summary>
        /// Rebuilds the text by joining parts with '.', so the text and parts agree. An index below
        /// -1 is not rejected here.
        /// </summary>
        public DataQuery(int eventKeyIndex, params DataQueryPart[] parts)
        {
            if (parts == null)
                throw new ArgumentNullException("parts");

            if (eventKeyIndex >= parts.Length)
                throw new ArgumentException("Event Key Index should be between 0 and parts.Length or -1", "eventKeyIndex");
            m_eventKeyElementIndex = eventKeyIndex;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    m_stringRepresentation += ".";
                m_stringRepresentation += parts[i].ToString();
            }
            m_queryParts = parts;
        }

        /// <summary>
        /// Gets the query part at the specific index
        /// </summary>
        /// <param name="index">Index in the query string</param>
        /// <returns>One part in the string eperated by '.'</returns>
        public DataQueryPart this[int index]
        {
            get
            {
                return this.QueryParts[index];
            }
        }

        public int Length
        {
            get
            {
                return this.QueryParts.Count;
            }
        }
        #endregion

        #region Typecasting
        public static implicit operator DataQuery(string key)
        {
            return new DataQuery(key);
        }

        /// <summary>
        /// Passes through the key text, so a key becomes a query with no alternatives or wildcards.
        /// </summary>
        public static implicit operator DataQuery(DataKey key)
        {
            return new DataQuery(key.ToString());
        }

        public static explicit operator string(DataQuery key)
        {
            if (key == null)
                return null;
            else
                return key.m_stringRepresentation;
        }
        #endregion

        #region Comparison/Hashing

        public override string ToString()
        {
            return this.m_stringRepresentation;
        }

        public override int GetHashCode()
        {
            return this.m_stringRepresentation.GetHashCode();
        }

        public bool Equals(DataQuery other)
        {
            if (other == null)
                return false;

            return this.m_stringRepresentation == other.m_stringRepresentation
                && this.m_eventKeyElementIndex == other.m_eventKeyElementIndex
                && object.Equals(this.m_opaqueData, other.m_opaqueData)
                ;
        }
        #endregion
    }

    /// <summary>
    /// One dot-separated query part; "(b|c)" yields the alternatives "b" and "c", and anything else
    /// is a single alternative, including "*".
    /// </summary>
    internal class DataQueryPart : IEnumerable<string>
    {
        private string m_stringRepresentation;
        private string[] m_parts;

        public DataQueryPart(string queryPart)
        {
            if (queryPart == null)
                throw new ArgumentNullException("queryPart", "queryPart cannot be null");

            this.m_stringRepresentation = queryPart;
        }

        private IList<string> Parts
        {
            get
            {
                if (this.m_parts == null)
                {
                    // Only a part fully wrapped in parentheses is split; "b|c" without them stays
                    // one literal alternative.
                    if (m_stringRepresentation.StartsWith("(")
                        && m_stringRepresentation.EndsWith(")"))
                    {
                        // Strips the outer parentheses before splitting: "(b|c)" becomes "b|c",
                        // then "b" and "c".
                        string substring = m_stringRepresentation.Substring(1, m_stringRepresentation.Length - 2);
                        m_parts = substring.Split('|');
                    }
                    else
                    {
                        m_parts = new string[] { m_stringRepresentation };
                    }
                }
                return m_parts;
            }
        }

        public string this[int index]
        {
            get
            {
                return this.Parts[index];
            }
        }

        #region Comparison/Hashing

        public override string ToString()
        {
            return m_stringRepresentation;
        }

        public override int GetHashCode()
        {
            return m_stringRepresentation.GetHashCode();
        }

        /// <summary>
        /// Determines if one of the alternatives of this query part equals the pattern
        /// </summary>
        /// <param name="pattern">The pattern string</param>
        /// <returns>true if there is a match for the pattern. Ignores pattern == null</returns>
        public bool Matches(string pattern)
        {
            // Exact, case-sensitive comparison against each alternative; "*" is compared as text
            // here, not treated as a wildcard.
            if (pattern != null)
            {
                bool returnValue = false;
                for (int i = 0; i < this.Parts.Count && !returnValue; i++)
                    returnValue = returnValue || this.Parts[i].Equals(pattern);
                return returnValue;
            }
            return false;
        }
        #endregion

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return this.Parts.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Parts.GetEnumerator();
        }

        #endregion
    }
}
