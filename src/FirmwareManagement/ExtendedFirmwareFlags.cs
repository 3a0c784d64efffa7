namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
using System;

/// <summary>
/// The flags used to extend the information received as part of <see cref="AmcFirmwareVersion"/>.
/// </summary>
[FlagsAttribute]
internal enum ExtendedFirmwareFlags : ushort
{
    /// <summary>
    /// No flag is set.
    /// </summary>
    None = 0x0000,

    /// <summary>
    /// Indicates that firmware has modern version.
    /// </summary>
    HasModernVersion = 0x0004,

    /// <summary>
    /// Indicates that firmware supports SmartSec.
    /// </summary>
    SupportsSmartSec = 0x0010
}
}
