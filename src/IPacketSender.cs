namespace Ixdalin.Net.Amc.Communications
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Defines an interface for packet sender.
/// </summary>
/// <typeparam name="T">The type of the packet to send.</typeparam>
public interface IPacketSender<in T>
    {
        /// <summary>
        /// Sends a packet.
        /// </summary>
        /// <param name="packet">The packet to be sent.</param>
        /// <param name="cancellationToken">The token to observe.</param>
        /// <returns>A task that represents the send operation.</returns>
        Task SendAsync(T packet, CancellationToken cancellationToken);
    }
}
