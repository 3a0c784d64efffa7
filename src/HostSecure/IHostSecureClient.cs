namespace Ixdalin.Net.Amc.Communications.HostSecure
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods that are used to send commands to the device
/// and receive commands responses.
/// </summary>
internal interface IHostSecureClient : IPacketSender<IHostSecureCommand>, IPacketReceiver<IHostSecureCommandResponse>
    {
        /// <summary>
        /// Checks whether there is an active HSC Session regardless its validity
        /// If there is an ongoing HSC Session it provides the HostSecureDKey generation parameters for Hsp to use
        /// In case of inactive session OsUpgradeReply is set to Unknown
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns><see cref="Task"/> instance indicating the asynchronous operation.</returns>
        Task<(bool IsHscSessionActive, OsUpgradeReply OsUpgradeReply)> IsHscSessionActiveAsync(CancellationToken cancellationToken);

        /// <summary>
        /// <see cref="IHostSecureDKeyGenerator"/> provides the GeneratorHostSecureDKey method
        /// for specific generation process.
        /// </summary>
        IHostSecureDKeyGenerator HostSecureDKeyGenerator { get; }

        /// <summary>
        /// <see cref="ISaltGenerator"/> provides the GeneratorHostSecureDKey method
        /// for specific generation process.
        /// </summary>
        ISaltGenerator SaltGenerator { get; }
    }
}
