/*
 * Thrown when the DTLS-PSK handshake has no usable key for the device, or the device refused it.
 */
namespace Ixdalin.Net.Amc.Communications.Exceptions;

public sealed class SmartSecInvalidKeyException : Exception
{
    public SmartSecInvalidKeyException(string message)
        : base(message)
    {
    }

    public SmartSecInvalidKeyException(string message, string hint)
        : base(message)
    {
        Hint = hint;
    }

    /// <summary>
    /// Gets the PSK identity hint the device sent, if any.
    /// </summary>
    public string Hint { get; }
}
