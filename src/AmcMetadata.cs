using Ixdalin.Net.Amc.Communications.ServiceInventory;
using System;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// Provides information about a single AMC device.
    /// </summary>
    internal sealed class AmcMetadata
    {
        /// <summary>
        /// Creates a new instance of <see cref="AmcMetadata"/>.
        /// </summary>
        /// <param name="dcs">The <see cref="DeviceCommunicationSalt"/>.</param>
        public AmcMetadata(DeviceCommunicationSalt dcs)
        {
            // Every instance holds a non-null salt, so callers can read Dcs.MacAddress and
            // Dcs.SerialNumber without a null check.
            Dcs = dcs ?? throw new ArgumentNullException(nameof(dcs));
        }

        /// <summary>
        /// Gets the <see cref="DeviceCommunicationSalt"/>.
        /// </summary>
        public DeviceCommunicationSalt Dcs { get; }
    }
}
