using System;
using System.Globalization;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Represents the configuration needed to set up a time based suppression setting,
    /// which is used by the method 
    /// <see cref="Obrotro.Cds.CdsUtilities.EventLogManagement.EventLogGroup.UseTimeBasedSuppression"/>
    /// </summary>
    public class TimeBasedSuppressConfig
    {
        /// <summary>
        /// private field for the property <seealso cref="SuppressThresholdCount"/>
        /// </summary>
        private int m_suppressThresholdCount;
        /// <summary>
        /// private field for the property <seealso cref="ThresholdWindowDuration"/>
        /// </summary>
        private TimeSpan m_thresholdWindowDuration;
        /// <summary>
        /// private field for the property <seealso cref="RemoveSuppressQuietDuration"/>
        /// </summary>
        private TimeSpan m_removeSuppressQuietDuration;

        #region Properties
        /// <summary>
        /// Gets or sets the time duration that suppression does not occur within window
        /// </summary>
        public TimeSpan RemoveSuppressQuietDuration
        {
            get { return m_removeSuppressQuietDuration; }
            set { m_removeSuppressQuietDuration = value; }
        }
        /// <summary>
        /// Gets or sets the threshold count of event to trigger a suppress. It causes log suppression
        /// when this many events happen within the time window.
        /// </summary>
        public int SuppressThresholdCount
        {
            get { return m_suppressThresholdCount; }
            set { m_suppressThresholdCount = value; }
        }

        /// <summary>
        /// Gets or sets the time window during which event counting takes place
        /// </summary>
        public TimeSpan ThresholdWindowDuration
        {
            get { return m_thresholdWindowDuration; }
            set { m_thresholdWindowDuration = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a time based suppress configuration
        /// </summary>
        /// <param name="thresholdCount">
        /// The threshold count of event to trigger a suppress. It causes log 
        /// suppression when this many events happen within the time window
        /// </param>
        /// <param name="thresholdWindow">
        /// The time window during which event counting takes place
        /// </param>
        /// <param name="quietDuration">
        /// Duration that suppression does not occur within window
        /// </param>
        public TimeBasedSuppressConfig(int thresholdCount, TimeSpan thresholdWindow, TimeSpan quietDuration)
        {
            m_suppressThresholdCount = thresholdCount;
            m_thresholdWindowDuration = thresholdWindow;
            m_removeSuppressQuietDuration = quietDuration;
        }
        #endregion

        /// <summary>
        /// Overrides the ToString()
        /// </summary>
        /// <returns>The string contains key and value of all config</returns>
        public override string ToString()
        {
            // The label for RemoveSuppressQuietDuration is written as UnsuppressQuietDuration.
            // Anything parsing this text must expect that label.
            return string.Format(CultureInfo.InvariantCulture,
                "SuppressThresholdCount:'{0}', ThresholdWindowDuration:'{1}', UnsuppressQuietDuration:'{2}'",
                this.m_suppressThresholdCount, this.m_thresholdWindowDuration, this.m_removeSuppressQuietDuration);
        }
    }
}
