namespace Obrotro.Euem.Sems.Library
{
    using System;

    /// <summary>
    /// Class that provides details of a client disconnection.
    /// </summary>
    public class SemsClientDisconnectionNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// The winstation name of disconnecting client
        /// </summary>
        private string winstationName;

        /// <summary>
        /// Constructs a SemsClientDisconnectionNotificationEventArgs object.
        /// </summary>
        /// <param name="winstationName">The winstation name of the client session</param>
        internal SemsClientDisconnectionNotificationEventArgs(string winstationName)
        {
            // A null winstation name is rejected, so WinstationName never returns null.
            if (winstationName == null)
            {
                throw new ArgumentNullException("winstationName");
            }
            this.winstationName = winstationName;
        }

        /// <summary>
        /// Gets the winstation name of this client session.
        /// </summary>
        internal string WinstationName
        {
            get { return winstationName; }
        }
    }
}
