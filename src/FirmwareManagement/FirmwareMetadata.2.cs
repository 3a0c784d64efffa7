using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// A firmware metadata.
    /// </summary>
    public sealed class FirmwareMetadata
    {
        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        public FirmwareVersion FirmwareVersion { get; }

        /// <summary>
        /// Gets the modern version text.
        /// </summary>
        public string ModernVersionText { get; }

        /// <summary>
        /// Gets the modern variant text.
        /// </summary>
        public string ModernVariantText { get; }

        /// <summary>
        /// Gets a value indicating whether the firmware is compatible with SmartSec.
        /// </summary>
        public bool IsSmartSecSupported { get; }

        /// <summary>
        /// Creates a instance of <see cref="FirmwareMetadata"/>.
        /// </summary>
        /// <param name="firmwareVersion">The firmware information.</param>
        /// <param name="modernVersionText">The Modern Version Text present in the Manifest.</param>
        /// <param name="modernVariantText">The Modern Variant Text present in the Manifest.</param>
        /// <param name="isSmartSecSupported">Is SmartSec supported.</param>
        internal FirmwareMetadata(FirmwareVersion firmwareVersion,
                                  string modernVersionText,
                                  string modernVariantText,
                                  bool isSmartSecSupported)
        {
            // Only the version is required; the two text fields may be null and are stored
            // unchecked.
            FirmwareVersion = firmwareVersion ?? throw new ArgumentNullException(nameof(firmwareVersion));
            ModernVersionText = modernVersionText;
            ModernVariantText = modernVariantText;
            IsSmartSecSupported = isSmartSecSupported;
        }
    }
}
