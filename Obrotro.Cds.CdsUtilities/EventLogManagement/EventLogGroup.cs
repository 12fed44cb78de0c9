using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{

    /// <summary>
    ///  Describes a grouping of events for logging
    /// </summary>
    internal class EventLogGroup
    {
        /// <summary>
        ///  Gets a value identifying the log group.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification="This could be useful in the future")]
        public string Id
        {
             get { return m_id; }
        }
    	/// <summary>
    	/// Exposes the array passed to the constructor through IList, so items can be replaced but
    	/// Add or Remove throw because the size is fixed.
    	/// </summary>
    	internal IList<IThrottlingBehaviour> ThrottlingBehaviours
    	{
    		get { return m_throttlingBehaviours; }
    	}

    	/// <summary>
        /// Initializes a new instance of the EventLogGroup class.
        /// </summary>
        /// <param name="id">Identifier per consuming application that is unique within the consuming application.</param>
    	/// <param name="throttlingBehaviours">The throttling behaviours applied to this group.</param>
    	internal EventLogGroup(string id, IThrottlingBehaviour[] throttlingBehaviours)
        {
            m_id = id;
    		m_throttlingBehaviours = throttlingBehaviours;
            // Creation counts as a use, so a new group starts its idle time from now.
            m_lastUsage = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets or sets a value of the last time this log was used to create an entry
        /// </summary>
        internal DateTime LastLogUsage
        {
           get { return m_lastUsage; }
           set { m_lastUsage = value; }
        }

        /// <summary>
        /// Gets or sets a whether or not this group is a dynamic, temporary group
        /// </summary>
        /// <remarks>Dyncamic groups do not come from the XML config file, and may exist  for only
        /// a short period of time</remarks>
        internal bool IsDynamic
        {
            get { return m_isDynamic; }
            set { m_isDynamic = value; }
        }


        /// <summary>
        /// Stores the unique identifier of this group
        /// </summary>
        private string              m_id;

        /// <summary>
        /// Stores the time when this group was last used, or when this group was created
        /// </summary>
        private DateTime            m_lastUsage;

        /// <summary>
        /// Whether or not this group is a temporary group
        /// </summary>
        private bool                m_isDynamic;
    	private IThrottlingBehaviour[] m_throttlingBehaviours;
    }

}
