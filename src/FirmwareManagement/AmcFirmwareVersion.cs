/*
 * Pairs an optional bootloader version with an optional application version and requires at least
 * one of them. Strings go through FirmwareVersion's validation. FromRawVersion sorts a single raw
 * version into the right slot by its firmware type.
 */
using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// A data structure describing the version of an AMC firmware.
/// </summary>
/// <remarks>
/// An AMC has an application and a bootloader version.
/// Usually a bootloader update is required before updating the application.
/// </remarks>
public sealed class AmcFirmwareVersion
{
    /// <summary>
    /// The firmware version of the AMC bootloader.
    /// </summary>
    public FirmwareVersion? BootloaderVersion { get; }

    /// <summary>
    /// The firmware version of the AMC application.
    /// </summary>
    public FirmwareVersion? ApplicationVersion { get; }

    /// <summary>
	/// Initializes an instance of the <see cref="AmcFirmwareVersion"/> implementation.
	/// </summary>
	/// <param name="bootloaderVersion">AMC Bootloader version. This can be null/empty string.</param>
	/// <param name="applicationVersion">AMC application version. This can be null/empty string.</param>
	/// <remarks>
	/// An AMC has an application and a bootloader version.
	/// Usually a bootloader update is required before updating the application.
	/// </remarks>
	public AmcFirmwareVersion(string? bootloaderVersion, string? applicationVersion)
	{
        // Null and empty strings both count as absent; the constructor throws only when neither
        // version is given.
        // Unlike the FirmwareVersion overload, one empty string is allowed, leaving that
        // property null; both empty is rejected.
        if (string.IsNullOrEmpty(bootloaderVersion) && string.IsNullOrEmpty(applicationVersion)) throw new ArgumentException("Both versions string should not be null/empty.");

        // Each present string must pass FirmwareVersion's 20-character format check, so one
        // malformed value throws even if the other is valid.
        // Each non-empty string must be in the 20-character raw format, or FirmwareVersion
        // throws ArgumentException from here.
        if (!string.IsNullOrEmpty(bootloaderVersion))
            BootloaderVersion = new FirmwareVersion(bootloaderVersion);

        if (!string.IsNullOrEmpty(applicationVersion))
            ApplicationVersion = new FirmwareVersion(applicationVersion);
    }

	/// <summary>
	/// Initializes an instance of the <see cref="AmcFirmwareVersion"/> implementation.
	/// </summary>
	/// <param name="bootloaderVersion">AMC Bootloader version. This can be null.</param>
	/// <param name="applicationVersion">AMC application version. This can be null.</param>
	/// <remarks>
	/// An AMC has an application and a bootloader version.
	/// Usually a bootloader update is required before updating the application.
	/// </remarks>
	public AmcFirmwareVersion(FirmwareVersion? bootloaderVersion, FirmwareVersion? applicationVersion)
	{
        // Same rule as the string overload: one side may be null, but never both.
        // Either version may be null on its own; callers must expect BootloaderVersion or
        // ApplicationVersion to be null.
        if (bootloaderVersion == null && applicationVersion == null) 
            throw new ArgumentException("Both versions string should not be null/empty.");

        BootloaderVersion = bootloaderVersion;
        ApplicationVersion = applicationVersion;
    }

	/// <summary>
	/// Creates a new instance of the <see cref="AmcFirmwareVersion"/> object from a raw version string.
	/// </summary>
	/// <param name="rawVersion">Raw version string.</param>
	/// <returns></returns>
	internal static AmcFirmwareVersion FromRawVersion(string rawVersion)
	{
		// An empty string passes this check but is then rejected by the FirmwareVersion
		// constructor.
		if (rawVersion == null) throw new ArgumentNullException(nameof(rawVersion));

		var firmwareVersion = new FirmwareVersion(rawVersion);
		// A type field of 00 makes IsBootloader true, so the version fills BootloaderVersion and
		// ApplicationVersion stays null; any other type fills ApplicationVersion instead.
		return firmwareVersion.IsBootloader ? new AmcFirmwareVersion(firmwareVersion, null) : new AmcFirmwareVersion(null, firmwareVersion);
	}

    /// <summary>
    /// Returns string containing firmware versions information.
    /// </summary>
    /// <returns>String containing bootloader version and application version information.</returns>
	public override string ToString() => $"Application version: '{ApplicationVersion}' & Bootloader version: '{BootloaderVersion}'";
}
