namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Socket
{
/// <summary>
/// Interface defines methods to create instance of <see cref="IAmcSocket"/>.
/// </summary>
internal interface IAmcSocketFactory
    {
        /// <summary>
        /// Creates a <see cref="IAmcSocket"/>.
        /// </summary>
        /// <param name="protocolType">The protocol of the socket, IP or UDP.</param>
        /// <returns>An instance of <see cref="IAmcSocket"/>.</returns>
        IAmcSocket Create(System.Net.Sockets.ProtocolType protocolType);
    }
}
