namespace Ixdalin.Net.Amc.Communications.HostSecure
{
/// <summary>
/// The host secure communication command response interface is defined for
/// specific types of command.
/// </summary>
internal interface IHostSecureCommandResponse
    {
        /// <summary>
        /// Command type.
        /// </summary>
        byte Command { get; }

        /// <summary>
        /// Gets the session id.
        /// </summary>
        byte[] SessionId { get; }
    }
}
