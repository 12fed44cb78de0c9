namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// This is the enumeration that represents the change type of the DataStoreEventArgs. 
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Represents a DataStoreEventArgs that has a type of unknown.  This should not occur.
        /// </summary>
        Unknown,

        /// <summary>
        /// Represents a DataStoreEventArgs that is being Added to the Dynamic Data Store.  This 
        /// may be as simple as a new leaf being entered into the DDS. 
        /// </summary>
        Add,

        /// <summary>
        /// Represents a DataStoreEventArgs that will be Updated into the Dynamic Data Store.  
        /// </summary>
        Update,

        /// <summary>
        /// Represents a DataStoreEventArgs that will be Deleted from the Dynamic Data Store.  This
        /// could represent a single leaf or a whole hierarchy depending on the query.
        /// </summary>
        Delete
    }
}
