namespace Ixdalin.Net.Amc.Communications.Layers.Multiplex
{
using Ixdalin.Net.Amc.Communications.ServiceInventory;

/// <summary>
/// This interface defines methods of the multiplex layer.
/// </summary>
internal interface IMultiplexLayer : IPacketSender<MultiplexPacket>, IPacketReceiver<MultiplexPacket>
    {
        /// <summary>
        /// Gets the service layer.
        /// </summary>
        ServiceLayer ServiceLayer { get; }
    }
}
