/*
 * Thrown when a device did not carry out an operation, with the status code it replied, if any.
 */
namespace Ixdalin.Net.Amc.Communications.Exceptions;

public sealed class DeviceOperationFailedException : Exception
{
    public DeviceOperationFailedException(string message)
        : base(message)
    {
    }

    public DeviceOperationFailedException(string message, byte code)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Gets the status code the device replied, or null when it gave none.
    /// </summary>
    public byte? Code { get; }
}
