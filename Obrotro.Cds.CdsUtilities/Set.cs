using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// This is a template for a set that can be found in most anyone's
    /// standard collection classes. Unfortunately .Net 2.0 does not currently
    /// have something like this.
    /// </summary>
    /// <typeparam name="T">The type of the object to be stored in this set.</typeparam>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "A Set is a commonly known type of collection")]
    public class Set<T> : ICollection<T>, ICollection
    {
        private Dictionary<T, object> m_data;

        /// <summary>
        /// The constructor.
        /// </summary>
        public Set()
        {
            m_data = new Dictionary<T, object>();
        }

        #region ICollection<T> Members

        /// <summary>
        /// Adds an object to the set.
        /// </summary>
        /// <param name="item">The item to be added to the set.</param>
        /// <remarks>If the item already exists, it is lost.</remarks>
        public void Add(T item)
        {
            // Setting through the indexer means a duplicate Add is a silent no-op rather than a
            // throw; the null value is never read. A null item throws, because Dictionary rejects
            // null keys.
            m_data[item] = null;
        }

        /// <summary>
        /// Removes all items from the set.
        /// </summary>
        public void Clear()
        {
            m_data.Clear();
        }

        /// <summary>
        /// Determines if an item exists in the set.
        /// </summary>
        /// <param name="item">The object to be queried.</param>
        /// <returns>Returns true if the object exists in the set, otherwise returns false.</returns>
        public bool Contains(T item)
        {
            return m_data.ContainsKey(item);
        }

        /// <summary>
        /// Copys the objects in the set to the array, starting at the index
        /// specified.
        /// </summary>
        /// <param name="array">The array to copy the data to.</param>
        /// <param name="arrayIndex">The initial index of the array to copy the data.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            // Throws if the array is too short from arrayIndex onward; enumeration order is
            // whatever Dictionary key order is.
            m_data.Keys.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of items in the set.
        /// </summary>
        public int Count
        {
            get { return m_data.Count; }
        }

        /// <summary>
        /// Determines if the set is read only. This always false.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the item from the set.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>Returns true if the item exists in the set and it removed, otherwise returns false.</returns>
        public bool Remove(T item)
        {
            return m_data.Remove(item);
        }

        #endregion

        #region IEnumerable<T> Members

        /// <summary>
        /// Gets the IEnumerator&lt;T&gt;.
        /// </summary>
        /// <remarks>This method calls upon the the IEnumerator that
        /// Dictionary&lt;T, object&gt;.Keys would return.</remarks>
        public IEnumerator<T> GetEnumerator()
        {
            return m_data.Keys.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets the IEnumerator.
        /// </summary>
        /// <remarks>This method calls upon the the IEnumerator that
        /// Dictionary&lt;T, object&gt;.Keys would return.</remarks>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Enumerates live keys, so changing the set during enumeration throws.
            return ((IEnumerable)m_data.Keys).GetEnumerator();
        }

        #endregion

        #region ICollection Members


        /// <summary>
        /// Copies the items to an array.
        /// </summary>
        /// <remarks>This method calls upon the Dictionary&lt;T,object&gt;.Keys.CopyTo</remarks>
        public void CopyTo(Array array, int index)
        {
            ((ICollection)m_data.Keys).CopyTo(array, index);
        }

        /// <summary>
        /// This is always false
        /// </summary>
        public bool IsSynchronized
        {
            // Reports the Dictionary's own setting; none of these members take a lock.
            get { return ((ICollection)m_data).IsSynchronized; }
        }

        /// <summary>
        /// This gets the sync root
        /// </summary>
        public object SyncRoot
        {
            get { return ((ICollection)m_data).SyncRoot; }
        }

        #endregion
    }
}
