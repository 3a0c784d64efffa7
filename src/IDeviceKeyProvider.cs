/*
 * Handed in by the application that runs the device stack: which key the device uses, and the key
 * itself, for the DTLS-PSK server.
 */
using System.Net;

namespace Ixdalin.Net.Amc.Communications;

public interface IDeviceKeyProvider
{
    DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint);

    /// <summary>
    /// Gets the display key, the ASCII key shown on the device, for an out-of-band (DCK-OOB) handshake.
    /// </summary>
    string GetDisplayKey(IPEndPoint endPoint);

    /// <summary>
    /// Gets the device communication key for a custom-key handshake.
    /// </summary>
    byte[] GetDeviceCommunicationKey(IPEndPoint endPoint);
}
