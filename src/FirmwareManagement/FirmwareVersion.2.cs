using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Information about the firmware version.
    /// </summary>
    public sealed class FirmwareVersion: IEquatable<FirmwareVersion>
    {
        /// <summary>
        /// Gets the raw firmware version.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Gets the displayed firmware version.
        /// </summary>
        public string DisplayVersion { get; }

        /// <summary>
        /// Gets the firmware type.
        /// </summary>
        public int FirmwareType { get; }

        /// <summary>
        /// Gets the firmware major version
        /// </summary>
        public int MajorVersion { get; }

        /// <summary>
        /// Gets the value defining if the given firmware is Bootloader or not.
        /// </summary>
        public bool IsBootloader => FirmwareType == 0;

        /// <summary>
        /// Creates a new instance of <see cref="FirmwareVersion"/>.
        /// </summary>
        /// <param name="version">The raw firmware version.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="version"/> is null.</exception>
        /// <exception cref="ArgumentException">Thrown when: <br/>
        /// - the version has an invalid size; <br/>
        /// - the version has invalid format.
        /// </exception>
        public FirmwareVersion(string version)
        {
            // An empty string also throws ArgumentNullException here, not ArgumentException.
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            // The raw format is fixed at 20 characters, with '.' separators at index 2, 10 and 13;
            // chars 0-1 give the type and 3-4 the major.
            if (version.Length != 20)
            {
                throw new ArgumentException("The given raw firmware version is invalid short", nameof(version));
            }

            if (version[2] != '.'
                || version[10] != '.'
                || version[13] != '.')
            {
                throw new ArgumentException("Missing field separator in version", nameof(version));
            }

            Version = version;
            // The display version is chars 0-4 plus a space plus chars 8-15, so chars 5-7 and
            // 16-19 are dropped from the display.
            DisplayVersion = ExtractDisplayVersion(version);
 
            // The type field is parsed after DisplayVersion is set, but a failure still throws, so
            // no half-built instance escapes.
            if (!int.TryParse(version.AsSpan(0, 2), out int firmwareType))
            {
                throw new ArgumentException("Unexpected type in version", nameof(version));
            }
            FirmwareType = firmwareType;

            if (!int.TryParse(version.AsSpan(3, 2), out int majorVersion))
            {
                throw new ArgumentException("Unexpected major in version", nameof(version));
            }
            MajorVersion = majorVersion;
        }

        /// <summary>
        /// Get the firmware version as text representation.
        /// </summary>
        /// <returns>The displayed firmware version.</returns>
        public override string ToString() => DisplayVersion;

        /// <inheritdoc/>
        public bool Equals(FirmwareVersion? other)
        {
            if (other == null)
            {
                return false;
            }

            // Equality compares only DisplayVersion, so two raw strings that differ only in the
            // dropped characters are equal; GetHashCode uses the same field to stay consistent.
            return string.Equals(other.DisplayVersion, DisplayVersion, System.StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            if (obj is not FirmwareVersion version)
            {
                return false;
            }

            return Equals(version);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => DisplayVersion.GetHashCode();

        private static string ExtractDisplayVersion(string version)
        {
            return version![0..5] + " " + version[8..16];
        }
    }
}
