namespace Ixdalin.Net.Amc.Communications
{
using System;

/// <summary>
/// Defines an interface for packet receiver.
/// </summary>
/// <typeparam name="T">The type of the packet to be received.</typeparam>
public interface IPacketReceiver<out T>
    {
        /// <summary>
        /// When a packet is received.
        /// </summary>
        IObservable<T> WhenPacketReceived { get; }
    }
}
