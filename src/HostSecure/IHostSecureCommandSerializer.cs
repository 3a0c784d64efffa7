namespace Ixdalin.Net.Amc.Communications.HostSecure
{
/// <summary>
/// Interface to serialize and deserialize the host secure command.
/// </summary>
internal interface IHostSecureCommandSerializer
    {
        /// <summary>
        /// Serializes a <see cref="IHostSecureCommand"/>.
        /// </summary>
        /// <param name="command">The <see cref="IHostSecureCommand"/> to use.</param>
        /// <returns>A byte array of the serialized command.</returns>
        byte[] Serialize(IHostSecureCommand command);

        /// <summary>
        /// Deserializes a host secure command response.
        /// </summary>
        /// <param name="buffer">The buffer to use.</param>
        /// <param name="dKey">The dKey used for deserializing the response.</param>
        /// <returns>An instance of <see cref="IHostSecureCommandResponse"/> holding session id
        /// and a result indicator of the requested command.</returns>
        IHostSecureCommandResponse Deserialize(byte[] buffer, byte[] dKey);
    }
}
