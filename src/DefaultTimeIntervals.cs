using System;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// Provides default values for time intervals.
    /// </summary>
    internal static class DefaultTimeIntervals
    {
        /// <summary>
        /// Default value for <see cref="IKeepAlivePacketScheduler.Repeat"/>.
        /// </summary>
        public static readonly TimeSpan Repeat = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Maximum time to wait for the physical connection to be established.
        /// Default value for <see cref="IKeepAlivePacketScheduler.Timeout"/>.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Time to wait before waiting for physical connection to be established.
        /// </summary>
        public static readonly double WaitTimeInMs = TimeSpan.FromSeconds(2).TotalMilliseconds;

        /// <summary>
        /// Maximum time to wait for the firmware download process to be successful.
        /// </summary>
        public static readonly TimeSpan FirmwareDownloadTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The time between two discovery packets for the same device in the same context.
        /// </summary>
        public static readonly TimeSpan DiscoveryPacketInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The time after which a packet is invalidated in the retransmission buffer.
        /// </summary>
        public static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The time between two HSC request messages for the same device in the same context.
        /// </summary>
        public static readonly TimeSpan HscRepeatInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The time the application will wait before forcing disconnect of the current pending
        /// connection request.
        /// </summary>
        public static readonly TimeSpan HscReplyWaitInterval = TimeSpan.FromSeconds(10);
    }
}
