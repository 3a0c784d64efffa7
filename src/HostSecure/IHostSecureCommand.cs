namespace Ixdalin.Net.Amc.Communications.HostSecure
{
/// <summary>
/// The host secure communication command interface is defined for
/// specific types of command.
/// </summary>
internal interface IHostSecureCommand
    {
        /// <summary>
        /// Host secure command.
        /// </summary>
        byte Command { get; }

        /// <summary>
        /// salt used for the generation of DHostSecureCommand.
        /// </summary>
        byte[] Salt { get; }

        /// <summary>
        /// Final generated key used for the encryption of data.
        /// </summary>
        HostSecureKey HostSecureKey { get; }

        /// <summary>
        /// Converts the <see cref="IHostSecureCommand"/> into buffer
        /// according to the type of IHostSecureCommand, including salt, DevicePassword, etc.
        /// </summary>
        /// <returns>The converted byte array.</returns>
        byte[] ToByteArrayBuffer();
    }
}
