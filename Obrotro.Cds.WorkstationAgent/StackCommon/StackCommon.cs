namespace Obrotro.Cds.StackCommon
{
    using System;
    using Obrotro.Portica.Sdk;

    /// <summary>
    /// A duplex connection to a protocol-stack service that reconnects by itself once opened.
    /// </summary>
    public interface IDuplexStackConnection<TProxy, TCallback>
    {
        TProxy Proxy { get; }

        void Open();

        void Close();
    }

    /// <summary>
    /// Converts the ICA stack's states and message styles into the agent's terms.
    /// </summary>
    public static class StackCommonRoutines
    {
        /// <summary>
        /// The ProtocolSessionState name of an ICA stack state: an idle stack has no session, and
        /// one preparing or listening for a brokered connection has a new one.
        /// </summary>
        public static string ConvertPicaStateToSessionState(IcaStackStateEnum state)
        {
            switch (state)
            {
                case IcaStackStateEnum.icaStackStateIdle:
                    return "Available";
                case IcaStackStateEnum.icaStackStatePreparing:
                case IcaStackStateEnum.icaStackStateListening:
                    return "PreparingNewSession";
                case IcaStackStateEnum.icaStackStateConnected:
                    return "Connected";
                case IcaStackStateEnum.icaStackStateActive:
                    return "Active";
                case IcaStackStateEnum.icaStackStateDisconnected:
                    return "Disconnected";
                default:
                    return "Unknown";
            }
        }

        /// <summary>The ProtocolStackState name of an ICA stack state.</summary>
        public static string ConvertPicaStateToStackState(IcaStackStateEnum state)
        {
            switch (state)
            {
                case IcaStackStateEnum.icaStackStateUninitialized:
                    return "Unavailable";
                case IcaStackStateEnum.icaStackStatePreparing:
                case IcaStackStateEnum.icaStackStateListening:
                    return "Listening";
                case IcaStackStateEnum.icaStackStateIdle:
                case IcaStackStateEnum.icaStackStateConnected:
                case IcaStackStateEnum.icaStackStateActive:
                case IcaStackStateEnum.icaStackStateDisconnected:
                    return "NotListening";
                default:
                    throw new ArgumentOutOfRangeException("state", state, "Unknown ICA stack state");
            }
        }

        /// <summary>The icon of a message style such as "Warning"; None for an unknown style.</summary>
        public static MessageIconType ConvertMessageStyleToPicaMessageIconType(string style)
        {
            MessageIconType icon;
            return Enum.TryParse(style, true, out icon) ? icon : MessageIconType.None;
        }
    }
}
