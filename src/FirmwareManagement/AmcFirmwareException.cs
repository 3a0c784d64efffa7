/*
 * Thrown by IFirmwareClient when reading the device's firmware version or downloading a firmware fails.
 */
namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

public sealed class AmcFirmwareException : Exception
{
    public AmcFirmwareException(string message)
        : base(message)
    {
    }

    public AmcFirmwareException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
