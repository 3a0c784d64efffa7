using System.Net.Sockets;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a factory class for the AMC sockets.
    /// Implements the <see cref="IAmcSocketFactory" />
    /// </summary>
    /// <seealso cref="IAmcSocketFactory" />
    internal sealed class AmcSocketFactory : IAmcSocketFactory
    {
        /// <summary>
        /// Creates a new AMC socket.
        /// </summary>
        /// <returns>Returns a new AMC socket.</returns>
        public IAmcSocket Create()
        {
            return new AmcSocket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        }
    }
}
