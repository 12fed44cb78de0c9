using System;
using System.Collections.Generic;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// The dynamic data store - holds a data tree per registered worker and notifies listeners of changes.
    /// </summary>
    public interface IDataStore : IDisposable
    {
        /// <summary>
        /// This method registers a worker with the dynamic data store and creates a named tree
        /// within the data store.  If a worker id is not specified (null or empty string) then
        /// a random id will be created.
        /// </summary>
        /// <param name="workerId">Unique id to identify the worker registration</param>
        /// <param name="workerData">Initial set of data to add to the worker</param>
        /// <param name="softRegistrationCount">The number of registrations for the worker (for event processing).</param>
        void AddWorkerRegistration(string workerId, IList<DataEntry> workerData, int softRegistrationCount);
        /// <summary>
        /// Remove the workers data store registration.  This method also ensures proper
        /// clean-up of the workers entries within the data store. The completion handler is required
        /// for a clean tear down of the worker registration.  If the handler will not or can not be 
        /// called a timer must be started from within the blocker and a poll must be performed to 
        /// make sure any other registration registered references are cleared.
        /// </summary>
        /// <param name="workerId">unique worker identifier</param>
        /// <param name="completionHandler">DataStoreEventHandler</param>
        void RemoveWorkerRegistration(string workerId, DataStoreEventHandler completionHandler);

        /// <summary>
        /// same as overloaded call, but no completion handler.
        /// </summary>
        /// <param name="workerId">unique worker identifier</param>
        void RemoveWorkerRegistration(string workerId);
    

        /// <summary>
        /// returns a collection of worker ids
        /// </summary>
        /// <value>Worker Ids</value>
        ICollection<String> WorkerIds { get; }

        /// <summary>
        /// This method addes the specified key and data value to the workerIds tree. 
        /// </summary>
        /// <param name="workerId">id of the worker to which the new data is to be added to</param>
        /// <param name="key">dot delimited key with a leading level of labelling</param>
        /// <param name="value">the data to be added</param>
        /// <remarks>This is a more primative method of passing data across the blocker.</remarks>
        void UpdateWorkerData(string workerId, string key, object value);
        
        /// <summary>
        /// This method adds a list of nodes and branches to the specified workerId
        /// </summary>
        /// <param name="workerId">worker id that this data is to be added to.</param>
        /// <param name="data">A list of data entries, keys and assoisated values</param>
        /// <remarks>This is the preferred method of passing data across the blocker.</remarks>
        void UpdateWorkerData(string workerId, IList<DataEntry> data);

        /// <summary>
        /// This method returns the associated leaf values from the section of the workerId tree queried
        /// </summary>
        /// <param name="workerId">id of the worker tree to be queried.</param>
        /// <param name="dataQuery">DataQuery response</param>
        /// <returns>an IDictionary of key/values pairs in the queried part of the tree.</returns>
        IDictionary<String, Object> Query(string workerId, string dataQuery);

        /// <summary>
        /// returns an IDictionary of key value pairs over all the workers who's registration has been deleted.
        /// </summary>
        /// <param name="workerId">unique worker identifier</param>
        /// <param name="dataQuery">worker queries as per the specification</param>
        /// <returns>A dictionary of matches - keys {workers} and values {the data associated with them}</returns>
        IDictionary<String, Object> QueryDeleted(string workerId, string dataQuery);

        /// <summary>
        /// This method returns the value of a given key 
        /// </summary>
        /// <param name="workerId">The worker that we want to retreive data from</param>
        /// <param name="key">The key path we want to retrieve data from</param>
        /// <returns>Object - the data associated with that information.</returns>
        Object GetWorkerData(string workerId, string key);

        /// <summary>
        /// The data that was associated with a deleted worker
        /// </summary>
        /// <param name="workerId">unique worker identifier</param>
        /// <param name="key">dot delimited key with a leading level of labelling</param>
        /// <returns>Object - the data associated with the key.</returns>
        Object GetDeletedWorkerData(string workerId, string key);

        /// <summary>
        /// This method wipes information off the tree.
        /// </summary>
        /// <param name="workerId">worker id that this data is to be deleted from to.</param>
        /// <param name="key">the key to be deleted</param>
        void DeleteWorkerData(string workerId, string key);       
        
        /// <summary>
        /// Sets a callback to be called on a change specific to a worker
        /// </summary>
        /// <param name="query">what is the worker being listened for?</param>
        /// <param name="handler">what handler will eventually get called based on a change?</param>
        /// <param name="keyElementIndex">index for the subscope Query element</param>
        /// <param name="opaqueData">Opaque data object sent back with event handler</param>
        /// <remarks>This is registering a listener (callback for a change in state) against a specific worker key pair</remarks>
        void AddWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, Object opaqueData);

        /// <summary>
        /// Removes the callback called on a change to a worker
        /// </summary>
        /// <param name="query">what is the worker being listened for?</param>
        /// <param name="handler">what handler would be called based on a change?</param>
        /// <param name="keyElementIndex">index for the subscope Query element</param>
        /// <param name="opaqueData">Opaque data object sent back with event handler</param>
        /// <remarks>This is removing a listener (callback for a change in state) against a specific worker key pair</remarks> 
        void RemoveWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, Object opaqueData);

        /// <summary>
        /// Dump out the entire contents of the data store.
        ///
        /// Only for testing purposes.
        /// </summary>
        void Clear();


    }
}
