namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// The delegate signature for data store event handlers.
    /// </summary>
    public delegate void DataStoreEventHandler(DataStoreEventArgs args);
}
