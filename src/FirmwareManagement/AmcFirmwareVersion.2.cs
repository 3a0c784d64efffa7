using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Information about the firmware version of an AMC.
    /// </summary>
    public sealed class AmcFirmwareVersion
    {
         /// <summary>
        /// Gets the <see cref="FirmwareVersion"/> of the Bootloader.
        /// </summary>
        public FirmwareVersion BootloaderVersion { get; }

        /// <summary>
        /// Gets the <see cref="FirmwareVersion"/> of the Application.
        /// </summary>
        public FirmwareVersion ApplicationVersion { get; }

        /// <summary>
        /// Creates a new instance of <see cref="AmcFirmwareVersion"/>.
        /// </summary>
        /// <param name="bootloaderVersion">Firmware version of the Bootloader.</param>
        /// <param name="applicationVersion">Firmware version Application .</param>
        /// <exception cref="ArgumentException">Thrown when both versions strings are null or empty or when they contain an invalid format.</exception>
        public AmcFirmwareVersion(string bootloaderVersion, string applicationVersion)
        {
            // Unlike the FirmwareVersion overload, one empty string is allowed, leaving that
            // property null; both empty is rejected.
            if (string.IsNullOrEmpty(bootloaderVersion) && string.IsNullOrEmpty(applicationVersion))
            {
                throw new ArgumentException("Both versions string should not be null/empty.");
            }

            // Each non-empty string must be in the 20-character raw format, or FirmwareVersion
            // throws ArgumentException from here.
            if (!string.IsNullOrEmpty(bootloaderVersion))
            {
                BootloaderVersion = new FirmwareVersion(bootloaderVersion);
            }

            if (!string.IsNullOrEmpty(applicationVersion))
            {
                ApplicationVersion = new FirmwareVersion(applicationVersion);
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="AmcFirmwareVersion"/>.
        /// </summary>
        /// <param name="bootloaderVersion">Firmware version of the Bootloader.</param>
        /// <param name="applicationVersion">Firmware version Application .</param>
        /// <exception cref="ArgumentException">Thrown when both versions are null/empty.</exception>
        public AmcFirmwareVersion(FirmwareVersion bootloaderVersion, FirmwareVersion applicationVersion)
        {
            // Either version may be null on its own; callers must expect BootloaderVersion or
            // ApplicationVersion to be null.
            if (bootloaderVersion == null && applicationVersion == null)
            {
                throw new ArgumentException("Both versions string should not be null/empty.");
            }

            BootloaderVersion = bootloaderVersion!;
            ApplicationVersion = applicationVersion!;
        }

        /// <summary>
        /// Creates a new instance of <see cref="AmcFirmwareVersion"/> based on the raw firmware version string from an AMC.
        /// </summary>
        /// <param name="rawVersion">Raw firmware version string from an AMC.</param>
        /// <returns>A new instance of <see cref="AmcFirmwareVersion"/> created from raw definition.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name = "rawVersion" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name = "rawVersion" />  contains an invalid format.</exception>
        internal static AmcFirmwareVersion FromRawVersion(string rawVersion)
        {
            if (rawVersion == null)
            {
                throw new ArgumentNullException(nameof(rawVersion));
            }

            var firmwareVersion = new FirmwareVersion(rawVersion);
            // A raw version describes only one image, so exactly one property is filled: type "00"
            // fills BootloaderVersion, any other type fills ApplicationVersion.
            return firmwareVersion.IsBootloader ? new AmcFirmwareVersion(firmwareVersion, null!) : new AmcFirmwareVersion(null!, firmwareVersion);
        }

         /// <summary>
        /// Get string representation for current BootloaderVersion and ApplicationVersion.
        /// </summary>
        /// <returns>A string representing the versions.</returns>
        public override string ToString()
        {
            // A null version interpolates as an empty string, so this gives '' for the missing
            // side instead of throwing.
            return $"Application version: '{ApplicationVersion}' "
                   + $"& Bootloader version: '{BootloaderVersion}'";
        }
    }
}
