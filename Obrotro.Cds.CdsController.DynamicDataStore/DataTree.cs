using System;
using System.Collections.Generic;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// A non-thread-safe tree for storing and querying data.
    /// This class is not thread-safe - the caller should take the appropriate
    /// lock on a data tree before using it.
    /// </summary>
    internal class DataTree
    {
        // The key for the root of the tree or sub-tree - always "".
        internal const string ROOT_KEY = "";

        /// <summary>
        /// A node's key is its full dotted path from the root, so events can read any path element
        /// from it; the root's key is ROOT_KEY.
        /// </summary>
        private DataKey m_key;
        private object m_value;
        /// <summary>
        /// Left null until first read through Children, so leaf nodes never allocate a dictionary.
        /// </summary>
        private IDictionary<String, DataTree> m_children;

        /// <summary>
        /// Internal constructor, to help us manipulate and navigate a tree.
        /// </summary>
        /// <param name="key">Our full key, to information associated with this node of the tree, and its children.</param>
        internal DataTree(DataKey key)
        {
            m_key = key;
        }

        /// <summary>
        /// Internal getter - the list of children.
        /// </summary>
        /// <value>An IDictionary of string keys to DataTree values.</value>
        private IDictionary<String, DataTree> Children
        {
            get
            {
                // Lazy creation means a read of Children on a leaf also allocates an empty
                // dictionary.
                if (m_children == null)
                {
                    m_children = new Dictionary<String, DataTree>();
                }
                return m_children;
            }
        }

        /// <summary>
        /// Match a dataQuery against the contents of the tree, and return a data structure describing all
        /// content in the store that matches the given query.
        /// </summary>
        /// <param name="dataQuery">A query object, describing the structure of keys to be matched.</param>
        /// <returns>An IDictionary of string keys to object matches, that match the data query.</returns>
        internal IDictionary<String, Object> Query(DataQuery dataQuery)
        {
            if (null == dataQuery)
                throw new ArgumentNullException("query", "Query cannot be null");
            IDictionary<String, Object> matches = new Dictionary<String, Object>();
            // Matching starts at level 0 on this node, so the query's first part is compared
            // against this node's children.
            Query(dataQuery, 0, matches);
            return matches;
        }

        /// <summary>
        /// Get the piece of information associated with a given key.
        /// </summary>
        /// <param name="key">The key of the information that we wish to retrieve</param>
        /// <returns>The object associated with the given key.</returns>
        internal Object Get(DataKey key)
        {
            if (null == key)
                throw new ArgumentNullException("key", "Key cannot be null");
            // Capacity 1, because a key holds no wildcard and can reach at most one node.
            IDictionary<String, Object> match = new Dictionary<String, Object>(1);
            // A key is a query.
            Query(key, 0, match);
            // The indexer throws KeyNotFoundException when the key reaches no node, so a missing
            // key is reported as an exception and not as null.
            return match[key.ToString()];
        }

        /// <summary>
        /// Update the data store with a new list of DataEntries, containing new information for this worker.
        /// </summary>
        /// <param name="entries">A list of the new data, containing keys and values</param>
        /// <param name="eventHandlers">A dictionary of data queries mapped to their event handlers</param>
        /// <returns>A list of event entries we need to queue because of this update</returns>
        internal ICollection<EventEntry> Update(IList<DataEntry> entries, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            if (null == entries)
                throw new ArgumentNullException("entries", "entries cannot be null");
            // A null entry would fail later, at entry.Key during recursion, after part of the tree
            // had already changed.
            if (entries.Contains(null))
                throw new ArgumentException("entries cannot contain null", "entries");

            // Collect the data update events.
            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            // Entries are applied and events collected in one pass; handlers are bound later, so
            // only the query keys are read here.
            Update(entries, 0, false, eventHandlers.Keys, eventEntries);

            // Fill in the event handlers - doing this later helps us to avoid locking the dictionary of event handlers longer 
            // than absolutely required.
            return FillInEventHandlers(eventHandlers, eventEntries);
        }

        /// <summary>
        /// Handler for the delete completion event - performs the actual removal of the data.
        /// </summary>
        /// <param name="args">Carries the tree to delete from and the key to delete (or null for all children).</param>
        private void DeleteCompletionEvent(DataStoreEventArgs args)
        {
            // OpaqueData here is the tree the delete began on, and the key string is resolved from
            // that tree again.
            DataTree tree = (DataTree)args.OpaqueData;
            if (null != args.EventKeyElement)
            {
                // Second pass: no event collection, only removal, so it runs after every handler
                // queued before it has already seen the data.
                tree.Delete(false, true, new DataKey(args.EventKeyElement), 0, null, null);
                return;
            }
            // We're deleting all children, going by recursion...
            tree.DeleteAllChildren(false, true, 0, null, null);
        }

        /// <summary>
        /// Delete a piece of information, and all of its children, from the data store.
        ///
        /// We register this a delete event with the appropriate keys, to clear out the tree when all event handlers are
        /// finished.
        /// </summary>
        /// <param name="key">The key that denotes a piece of information to delete (along with its children).</param>
        /// <param name="eventHandlers">Event handlers matching queries.</param>
        /// <returns>The list of matching events generated by this delete, including a delete event to clear it out afterwards</returns>
        internal ICollection<EventEntry> Delete(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            if (null == key)
                throw new ArgumentNullException("key", "key to delete cannot be null");

            // Collect the data update events.
            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            // First pass only matches queries and collects events; the data stays in place so
            // handlers can still read what is being deleted.
            Delete(true, false, key, 0, eventHandlers.Keys, eventEntries);

            // Fill in the event handlers - doing this later helps us to avoid locking the dictionary of event handlers longer 
            // than absolutely required.
            ICollection<EventEntry> realEventEntries = FillInEventHandlers(eventHandlers, eventEntries);

            // Clear out the entire schmeer after we're done.
            DataStoreEventArgs args = new DataStoreEventArgs();
            args.OpaqueData = this;
            // The full key string is stored so the completion handler can rebuild the same DataKey
            // and repeat the walk with doDelete set.
            args.EventKeyElement = key.ToString();
            // FillInEventHandlers returns null when no query matched, yet the completion entry
            // must still be queued.
            if (null == realEventEntries) {
                realEventEntries = new List<EventEntry>();
            }
            // Added last so the real removal runs only after every change event for this delete,
            // since events are processed in queue order.
            realEventEntries.Add(new EventEntry(new DataStoreEventHandler(DeleteCompletionEvent), args));

            return realEventEntries;
        }

        /// <summary>
        /// Deletes all children, and clears all child objects.
        /// </summary>
        /// <param name="eventHandlers">A list of all existing event handlers - whether or not this tree has children, we need to fire an event for everything that was in the store before, to make sure we clear it out.</param>
        /// <returns>A list of updates to distribute for this operation.</returns>
        internal ICollection<EventEntry> DeleteAllChildren(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            // Collect the data update events.
            IDictionary<DataQuery, EventEntry> eventEntries = new Dictionary<DataQuery, EventEntry>();
            // Level 0 starts at this node; every registered query is checked against all of its
            // children.
            DeleteAllChildren(true, false, 0, eventHandlers.Keys, eventEntries);

            // Fill in the event handlers - doing this later helps us to avoid locking the dictionary of event handlers longer 
            // than absolutely required.
            ICollection<EventEntry> realEventEntries = FillInEventHandlers(eventHandlers, eventEntries);

            // Clear out the entire schmeer after we're done.
            DataStoreEventArgs args = new DataStoreEventArgs();
            args.OpaqueData = this;
            // A null key element tells DeleteCompletionEvent to clear all children instead of a
            // single branch.
            args.EventKeyElement = null;
            if (null == realEventEntries)
            {
                realEventEntries = new List<EventEntry>();
            }
            realEventEntries.Add(new EventEntry(new DataStoreEventHandler(DeleteCompletionEvent), args));

            return realEventEntries;
        }

        /// <summary>
        /// Query the tree, and fill in the matches based on the passed in query and the current level.
        /// </summary>
        /// <param name="dataQuery">The query we wish to match content with.</param>
        /// <param name="level">The level we are currently querying at - query parts from 0 to level-1 have already been matched.</param>
        /// <param name="matches">The dictionary of all matches so far.</param>
        private void Query(DataQuery dataQuery, int level, IDictionary<String, Object> matches)
        {
            //
            // We're querying a data structure that looks like this (for the sake of illustration):
            // {
            //    connections : {
            //       c1:{
            //          ip: 192.168.1.10,
            //          protocol:  CTLSocket
            //       },
            //       c2:{
            //          ip: 192.168.1.11,
            //          protocol:  MBVT
            //       }
            //    }
            // }
            //
            // The query structure might look like {connections:{*/ip, */protocol}}
            //
            // How this query is matched per level:
            //
            // level = 0
            //    Since the query at level 0, the string "connections", matches against "connections", we descend.
            // level = 1
            //    Since the query at level 1, the regexp "*", matches against all keys, we descend and match all nodes at 
            //    level 2.
            // level = 2
            //    level 2 is >= the query length, so we reached the leaf of the query.
            //    We match the value (which is IP or Protocol at this point) and the key into the matches dictionary, which is ret by the root.
            //    For each child of the query (currently only */ip at level 1 of the tree) we recurse into the children  (there's only one child, c2)
            //
            //  So, we try to match the same components of the tree structure as per the same components of the query structure.
            //
            //  Oh, and dictionaries in JSON are called associative arrays.
            //

            if (level >= dataQuery.Length)
            {
                // We've reached the end of the query.  Stop recursion, and fill the values in.
                matches.Add(m_key.ToString(), m_value);
                // A wildcard query can reach the same node twice through different parts;
                // Dictionary.Add would then throw on the duplicate key.
                return;
            }
            DataQueryPart part = dataQuery[level];
            // From here level names the query part the children will match.
            ++level;

            DataTree child;
            // A part holding "*" visits every child; any named alternatives in that part are then
            // skipped, so a child is visited once.
            if (part.Matches("*"))
            {
                foreach (KeyValuePair<String, DataTree> entry in Children)
                {
                    entry.Value.Query(dataQuery, level, matches);
                }
            }
            else
            {
                // Each alternative in the part is looked up directly; names with no child are
                // skipped without error.
                foreach (String key in part)
                {
                    if (Children.TryGetValue(key, out child))
                    {
                        child.Query(dataQuery, level, matches); 
                    }
                }
            }
        }

        /// <summary>
        /// Update the data tree, based on a list of data entries and a place in the tree we are operating on.
        /// </summary>
        /// <param name="dataEntries">The entries to place in the tree.</param>
        /// <param name="level">The level in the tree that we are recursing on.</param>
        /// <param name="justCreatedNode">Whether or not the node we're operating on has just been created.</param>
        /// <param name="eventQueries">The data queries we need to match event updates with.</param>
        /// <param name="eventEntries">The events to fire (updated by this method).</param>
        private void Update(IList<DataEntry> dataEntries, int level, bool justCreatedNode, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            //
            // For each dataEntry, go down the path.
            // If the path exists, and neither we nor the dataEntry is at the leaf, we descend.
            // If the path does not exist, create it(or if we are at the leaf. replace our data).
            //
            // Similarly, eventquery behavior:
            // 
            // For each event query, match the path.
            // If we are at the leaf of the event query, fire an event regardless of leaf structure.
            // (if nothing exists for the event, the event will complain so the event manager can figure that out)

            // First, divide up all data entries into the buckets required for the next level - each bucket will have
            // all the entries that require us to descend onto one child.  When recursion empties them, they will have
            // to be erased or updated depending on whether they are at the leaf of their data key tree.
            IDictionary<String, IList<DataEntry>> nextLevelDataEntries = new Dictionary<String, IList<DataEntry>>();
            foreach (DataEntry entry in dataEntries)
            {
                // A key that ends at this node sets our value; when several entries share one key,
                // the last one in the list wins.
                if (level >= entry.Key.Length)
                {
                    // This piece of information belongs to our node - no need to descend, just replace it.
                    m_value = entry.Value;
                    continue;
                }

                String nextLevelKey = entry.Key[level];
                IList<DataEntry> nextLevelList;
                // Entries are grouped by their next path element so each child is visited only
                // once per update.
                if (!nextLevelDataEntries.TryGetValue(nextLevelKey, out nextLevelList))
                {
                    nextLevelList = new List<DataEntry>();
                    nextLevelDataEntries.Add(nextLevelKey, nextLevelList);
                }
                nextLevelDataEntries[nextLevelKey].Add(entry);
            }

            DataTree child;
            IDictionary<String, List<DataQuery>> nextLevelEventQueries = null;
            if (null != eventQueries)
            {
                // Queries that end at this level raise events here; the rest are returned grouped
                // by the child name they need next.
                nextLevelEventQueries = MatchUpdateEventQueries(level, justCreatedNode, eventQueries, eventEntries);
            }

            // Recurse...
            ++level;
            foreach (KeyValuePair<String, IList<DataEntry>> nextLevelDataEntry in nextLevelDataEntries)
            {
                // Look up the event queries involving event keys that hash transparently from here on.
                List<DataQuery> nextEventQueriesList = null;
                // eventQueries is null below a node that no query reaches, so branches with no
                // listener skip all matching.
                if (null != eventQueries && null != nextLevelEventQueries)
                {
                    nextLevelEventQueries.TryGetValue(nextLevelDataEntry.Key, out nextEventQueriesList);
                    // Include wildcard queries in search (if they exist).
                    List<DataQuery> wildStarList;
                    if (nextLevelEventQueries.TryGetValue("*", out wildStarList))
                    {
                        if (nextEventQueriesList == null)
                        {
                            nextEventQueriesList = wildStarList;
                        }
                        else
                        {
                            // AddRange changes the list held in nextLevelEventQueries for this
                            // key; the wildcard list itself is only passed on, never changed.
                            nextEventQueriesList.AddRange(wildStarList);
                        }
                    }
                }
 
                // A newly created child reports Add and an existing one reports Update to any
                // query that ends on it.
                bool forwardJustCreatedNode = FindOrCreateChildNode(nextLevelDataEntry.Key, out child);
                child.Update(nextLevelDataEntry.Value, level, forwardJustCreatedNode, nextEventQueriesList, eventEntries);
            } 
        }

        /// <summary>
        /// Match the dataEntries against the event queries.
        /// </summary>
        /// <param name="level">The level of the tree we're operating on.</param>
        /// <param name="justCreatedNode">Whether or not the node we're dealing with was just created.</param>
        /// <param name="eventQueries">The list of event queries to match against.</param>
        /// <param name="eventEntries">The dictionary that stores events by DataQuery we've entered into.</param>
        /// <returns>A list of event queries to pass down to the child nodes.  Ignored if we are the leaf of the tree.</returns>
        private IDictionary<String, List<DataQuery>> MatchUpdateEventQueries(int level, bool justCreatedNode, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            IDictionary<String, List<DataQuery>> queriesByNextLevel = null;

            foreach (DataQuery query in eventQueries)
            {
                if (level >= query.Length)
                {
                    // We have reached the end of the query - add the update event, based on the leaf of the tree.
                    EventEntry eventEntry;
                    // One event per query per update, however many nodes it matched; the first
                    // match decides Add and later ones can only downgrade it.
                    if (!eventEntries.TryGetValue(query, out eventEntry))
                    {
                        DataStoreEventArgs args = new DataStoreEventArgs();
                        eventEntry = new EventEntry(args);
                        args.Type = (justCreatedNode ? ChangeType.Add : ChangeType.Update);
                        args.OpaqueData = query.OpaqueData;
                        if (query.EventKeyElementIndex >= 0)
                        {
                            // The element is read from this node's own key, so the index must be
                            // smaller than the depth at which the query ends.
                            args.EventKeyElement = m_key[query.EventKeyElementIndex];
                        }
                        eventEntries.Add(query, eventEntry);
                    }
                    else
                    {
                        DataStoreEventArgs args = eventEntries[query].EventArgs;
                        // Downgrade adds to updates if there's a node that already existed.
                        if (!justCreatedNode && ChangeType.Add == args.Type)
                        {
                            args.Type = ChangeType.Update;
                        }
                    }
                    continue;
                }

                DataQueryPart part = query[level];
                // A wildcard part is stored under "*"; Update and DeleteAllChildren merge it with
                // the matching child's own list.
                foreach (String match in part)
                {
                    // No queries to match so far:
                    if (null == queriesByNextLevel)
                    {
                        queriesByNextLevel = new Dictionary<String, List<DataQuery>>();
                    }
                    List<DataQuery> queries;
                    if (!queriesByNextLevel.TryGetValue(match, out queries))
                    {
                        queries = new List<DataQuery>();
                        queriesByNextLevel.Add(match, queries);                      
                    }
                    queriesByNextLevel[match].Add(query);
                }
            }

            return queriesByNextLevel;
        }

        /// <summary>
        /// Recursive delete helper function - depending on the value of doDelete, either collects the event entries to be fired, or actually performs the delete of the children.
        /// </summary>
        /// <param name="collectEvents">Whether or not we should collect events to queue up.</param>
        /// <param name="doDelete">Whether or not we should delete the children or just match and collect events.</param>
        /// <param name="key">The key we are deleting the children of.</param>
        /// <param name="level">The level we are iterateing on.</param>
        /// <param name="eventQueries">The event queries we are given by the parent (in case of wildcards, we need to send these to the children).</param>
        /// <param name="eventEntries">The event entries we are collecting to distribute later.</param>
        private void Delete(bool collectEvents, bool doDelete, DataKey key, int level, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            // The Children[match] lookups below throw KeyNotFoundException when the path does not
            // exist in the tree.
            String match = key[level];

            List<DataQuery> wildcardedEvents = null;
            if (collectEvents && null != eventQueries)
            {
                // Collect any wildcard events here, because no match will be made - we're about to delete to the wildcard child, if it exists.
                foreach (DataQuery query in eventQueries)
                {
                    if (level < query.Length)
                    {
                        DataQueryPart part = query[level];
                        foreach (String key2 in part)
                        {
                            // Queries naming this element or "*" go on down the deleted path;
                            // queries naming other elements are dropped here.
                            if ("*" == key2 || match == key2) {
                                // We have a wildcard - all children must get this event, since it matches.
                                if (null == wildcardedEvents)
                                {
                                    wildcardedEvents = new List<DataQuery>();
                                }
                                wildcardedEvents.Add(query);
                            }
                        }
                    }
                    else
                    {
                        // A query that ended above this level covers the deleted key as it does
                        // an update, so it goes on down to get its Delete event.
                        if (null == wildcardedEvents)
                        {
                            wildcardedEvents = new List<DataQuery>();
                        }
                        wildcardedEvents.Add(query);
                    }
                }
            }

            // At the last key element the target is a child of this node, so its whole subtree is
            // deleted from here.
            if (level >= key.Length - 1)
            {
                // We've gone down in the tree.  Any event that requires deleting keys at this level or below can and should be fired now.
                Children[match].DeleteAllChildren(collectEvents, doDelete, level + 1, wildcardedEvents, eventEntries);
                if (doDelete)
                {
                    // Removed only after its subtree was visited, so the second pass clears the
                    // data from the bottom up.
                    Children.Remove(match);
                }
            }
            else
            {
                Children[match].Delete(collectEvents, doDelete, key, level + 1, wildcardedEvents, eventEntries);
            }

        }

        /// <summary>
        /// Delete all children data under this node.  Recursively does it by going down to all child nodes.
        /// </summary>
        /// <param name="collectEvents">Whether or not we are supposed to collect events - true when doing first pass, false when deleting off generated events.</param>
        /// <param name="doDelete">Whether or not we are supposed to delete the children we are visiting - true on second pass, false when doing first pass.</param>
        /// <param name="level">The level down in the tree that we are recursing (used for event queries).</param>
        /// <param name="eventQueries">The event queries we are given from above.</param>
        /// <param name="eventEntries">The events to fire once the call tree completes and all the deletes are done.</param>
        private void DeleteAllChildren(bool collectEvents, bool doDelete, int level, ICollection<DataQuery> eventQueries, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            IDictionary<String, List<DataQuery>> queriesByNextLevel = null;

            if (collectEvents && null != eventQueries)
            {
                // We would match these events if we descended to the leaf.
                foreach (DataQuery query in eventQueries)
                {
                    // Every query that ends at or above a deleted node gets a single Delete event,
                    // however many nodes fall under it.
                    if (level >= query.Length)
                    {
                        // We have reached the end of the query - add the update event, based on the leaf of the tree.
                        EventEntry eventEntry;
                        if (!eventEntries.TryGetValue(query, out eventEntry))
                        {
                            DataStoreEventArgs args = new DataStoreEventArgs();
                            eventEntry = new EventEntry(args);
                            args.Type = ChangeType.Delete;
                            args.OpaqueData = query.OpaqueData;
                            if (query.EventKeyElementIndex >= 0)
                            {
                                // m_key is this node's full path, so the index picks an element of
                                // the path on the way to the deleted data.
                                args.EventKeyElement = m_key[query.EventKeyElementIndex];
                            }
                            eventEntries.Add(query, eventEntry);
                        }
                        continue;
                    }

                    DataQueryPart part = query[level];
                    foreach (String match in part)
                    {
                        // No queries to match so far:
                        if (null == queriesByNextLevel)
                        {
                            queriesByNextLevel = new Dictionary<String, List<DataQuery>>();
                        }
                        List<DataQuery> queries;
                        if (!queriesByNextLevel.TryGetValue(match, out queries))
                        {
                            queries = new List<DataQuery>();
                            queriesByNextLevel.Add(match, queries);
                        }
                        queriesByNextLevel[match].Add(query);
                    }
                }
            }

            // Children are only cleared after the loop, because a dictionary cannot be changed
            // while it is being enumerated.
            foreach (KeyValuePair<String, DataTree> child in Children)
            {
                List<DataQuery> nextEventQueriesList = null;
                // On the second pass queriesByNextLevel stays null, so recursion happens with no
                // queries and only deletes.
                if (collectEvents && null != eventQueries && null != queriesByNextLevel)
                {
                    // Look up the event queries involving event keys that hash transparently from here on.
                    queriesByNextLevel.TryGetValue(child.Key, out nextEventQueriesList);
                    // Include wildcard queries in search (if they exist).
                    List<DataQuery> wildStarList;
                    if (queriesByNextLevel.TryGetValue("*", out wildStarList))
                    {
                        if (nextEventQueriesList == null)
                        {
                            nextEventQueriesList = wildStarList;
                        }
                        else
                        {
                            // This adds the wildcard queries into the stored per-name list, which
                            // is not used again for this node.
                            nextEventQueriesList.AddRange(wildStarList);
                        }
                    }
                }

                child.Value.DeleteAllChildren(collectEvents, doDelete, level + 1, nextEventQueriesList, eventEntries);
            }
            if (doDelete)
            {
                // Each child clears its own children before this clear, so the whole subtree is
                // emptied.
                Children.Clear();
            }
        }


        /// <summary>
        /// Look up a child node by name, and if it doesn't exist create one, filling the out parameter with it and returning true.
        /// Return true if the child is newly created.
        /// </summary>
        /// <param name="name">The child node for this key path component to create or find.</param>
        /// <param name="child">The resulting child to find or create.</param>
        /// <returns>True if the child was newly created, false if it already existed.</returns>
        private bool FindOrCreateChildNode(String name, out DataTree child)
        {
            bool childExists = Children.TryGetValue(name, out child);
            if (!childExists)
            {
                // Children of the root take the bare name, with no leading dot; deeper nodes join
                // with ".".
                DataKey childKey = ROOT_KEY == m_key.ToString() ? name : m_key + "." + name;
                child = new DataTree(childKey);
                Children.Add(name, child);
            }
            return !childExists;
        }

        /// <summary>
        /// Fills out the event entries in the given dictionary with event handlers specified in the given map.
        /// </summary>
        /// <param name="eventHandlers">The map of event queries to handlers, used as a source of event handlers.</param>
        /// <param name="eventEntries">The map of event queries to EventEntries that need there handlers field filled in.</param>
        /// <returns>A collection of EventEntries that each have their event handlers specified.  The collection contains at most one EventEntry per EventHandler.</returns>
        private static ICollection<EventEntry> FillInEventHandlers(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers, IDictionary<DataQuery, EventEntry> eventEntries)
        {
            ICollection<EventEntry> realEvents = null;

            foreach (KeyValuePair<DataQuery, EventEntry> entryMapping in eventEntries)
            {
                EventEntry eventEntry = entryMapping.Value;
                // Throws KeyNotFoundException if a query was removed from the handler map after
                // matching; the same map has to be used for both steps.
                eventEntry.EventHandler = eventHandlers[entryMapping.Key];

                if (null == realEvents)
                {
                    realEvents = new List<EventEntry>();
                }
                realEvents.Add(eventEntry);
            }

            // Null, not an empty list, when no query matched; callers must check before adding to
            // it.
            return realEvents;
        }
    }
}
