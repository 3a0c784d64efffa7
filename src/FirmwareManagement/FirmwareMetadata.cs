/*
 * Immutable result of FirmwareMetadataExtractor: the classic version, optional modern version and
 * variant texts, and whether the image supports SmartSec. Its constructor is internal, so
 * instances come from the extractor. PreReconnectingState compares IsSmartSecSupported with what
 * the device reports after the restart.
 */
using System;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// A data structure describing metadata contained inside an AMC firmware header.
/// </summary>
public sealed class FirmwareMetadata
{
    /// <summary>
    /// Gets the firmware version.
    /// </summary>
    public FirmwareVersion FirmwareVersion { get; }

    /// <summary>
    /// The string representation of the modern version.
    /// This may be empty even if the AMC is supposed to support the modern version information.
    /// </summary>
    public string? ModernVersionText { get; }

    /// <summary>
    /// The string representation of the modern version variant.
    /// This may be empty even if the AMC is supposed to support the modern version information.
    /// </summary>
    public string? ModernVariantText { get; }

    /// <summary>
    /// Gets the value indicating whether AMC firmware supports <see cref="ISecurityController"/>.
    /// </summary>
    public bool IsSmartSecSupported { get; }

    /// <summary>
    ///     Initializes an instance of the <see cref="FirmwareMetadata" /> implementation.
    /// </summary>
    /// <param name="firmwareVersion">The firmware version of the AMC</param>
    /// <param name="modernVersionText">The string representation of the current firmware version of the AMC.</param>
    /// <param name="modernVariantText">The string representation of the current firmware variant of the AMC.</param>
    /// <param name="isSmartSecSupported">Indicates whether AMC firmware supports <see cref="ISecurityController"/>.</param>
    internal FirmwareMetadata(FirmwareVersion firmwareVersion, string? modernVersionText, string? modernVariantText, bool isSmartSecSupported)
    {
        // Only the classic version is mandatory; the extractor always supplies one.
        this.FirmwareVersion = firmwareVersion ?? throw new ArgumentNullException(nameof(firmwareVersion));
        // The texts are null when the header lacks the HasModernVersion flag, and may be empty
        // when the flag is set but the fields hold only padding.
        // Only the version is required; the two text fields may be null and are stored
        // unchecked.
        ModernVersionText = modernVersionText;
        ModernVariantText = modernVariantText;
        IsSmartSecSupported = isSmartSecSupported;
    }
}
