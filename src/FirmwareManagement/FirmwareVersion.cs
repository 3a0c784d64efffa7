/*
 * Parses and validates the 20-character raw version string found in a firmware header. The
 * two-digit type and major fields become integers, and a shorter display string is cut from fixed
 * positions. Equality and hashing use only that display string, so two raw strings that differ
 * outside the displayed characters count as the same version.
 */
using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// A data structure describing the version of an AMC firmware.
/// </summary>
public sealed class FirmwareVersion : IEquatable<FirmwareVersion>
{
    /// <summary>
    /// Gets the raw version string. This consists of 20 ASCII characters.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Gets a formatted version string.
    /// </summary>
    public string DisplayVersion { get; }

    /// <summary>
    /// Gets the firmware type.
    /// </summary>
    public int FirmwareType { get; }

    /// <summary>
    /// Gets the firmware major version.
    /// </summary>
    public int MajorVersion { get; }

    /// <summary>
    /// Returns whether the firmware version is a bootloader version.
    /// </summary>
    public bool IsBootloader => FirmwareType == 0;

    /// <summary>
    /// Initializes an instance of the <see cref="FirmwareVersion"/> implementation.
    /// </summary>
    /// <param name="version">The raw version string. This consists of 20 ASCII characters.</param>
    public FirmwareVersion(string version)
    {
        if (string.IsNullOrEmpty(version)) throw new ArgumentNullException(nameof(version));
        if (version.Length != 20) throw new ArgumentException("The given raw firmware version is invalid short", nameof(version));
        // Separators must sit at indexes 2, 10 and 13; other characters are checked only where
        // they are parsed.
        if (version[2] != '.' || version[10] != '.' || version[13] != '.') throw new ArgumentException("Missing field separator in version", nameof(version));

        Version = version;
        // The display version is chars 0-4 plus a space plus chars 8-15, so chars 5-7 and
        // 16-19 are dropped from the display.
        DisplayVersion = ExtractDisplayVersion(version);

        // Characters 0 to 1 give FirmwareType, where 0 means bootloader, and characters 3 to 4
        // give MajorVersion; a non-numeric pair throws.
        if (!int.TryParse(version.AsSpan(0, 2), out int firmwareType)) throw new ArgumentException("Unexpected type in version", nameof(version));
        // The type field is parsed after DisplayVersion is set, but a failure still throws, so
        // no half-built instance escapes.
        FirmwareType = firmwareType;

        if (!int.TryParse(version.AsSpan(3, 2), out int majorVersion)) throw new ArgumentException("Unexpected major in version", nameof(version));
        MajorVersion = majorVersion;
    }

    /// <summary>
    /// Return a string representation of the <see cref="FirmwareVersion"/>.
    /// </summary>
    /// <returns>String representation is the formated version.</returns>
    public override string ToString()
    {
        return DisplayVersion;
    }

    /// <summary>
    /// Determines whether another <see cref="FirmwareVersion" /> object is equal to this instance.
    /// </summary>
    /// <param name="other">The instance of <see cref="FirmwareVersion" /> to compare.</param>
    /// <returns>true if the given <see cref="FirmwareVersion" /> object is equal to this object; otherwise, false.</returns>
    public bool Equals(FirmwareVersion? other)
    {
        // Ordinal comparison of DisplayVersion alone, which matches GetHashCode so that equal
        // versions hash alike.
        return other != null && string.Equals(other.DisplayVersion, DisplayVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Determines whether this instance and a specified object, which must also be an <see cref="FirmwareVersion" />
    /// object, have the same value.
    /// </summary>
    /// <param name="obj">The object to compare to this instance.</param>
    /// <returns><b>true</b> if <paramref name="obj" /> is an <see cref="FirmwareVersion" /> object and its value is
    /// the same as this instance; otherwise, <b>false</b>.</returns>
    // Equality compares only DisplayVersion, so two raw strings that differ only in the
    // dropped characters are equal; GetHashCode uses the same field to stay consistent.
    public override bool Equals(object? obj)
    {
        var other = obj as FirmwareVersion;
        return other != null && Equals(other);
    }

    /// <summary>
    /// Gets the hash code for the format version.
    /// </summary>
    /// <returns>A system hash code for the firmware version.</returns>
    public override int GetHashCode()
    {
        return DisplayVersion.GetHashCode();
    }

    private static string ExtractDisplayVersion(string version)
    {
        // For example, "01.23abc45.67.89xyzw" gives "01.23", a space, then characters 8 to 15,
        // "45.67.89", making "01.23 45.67.89"; characters 5 to 7 and 16 to 19 are dropped.
        return version.Substring(0, 5) + " " + version.Substring(8, 8);
    }
}
