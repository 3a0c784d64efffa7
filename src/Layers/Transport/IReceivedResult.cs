/*
 * One datagram as a transport layer hands it up: the bytes received.
 */
namespace Ixdalin.Net.Amc.Communications.Layers.Transport;

internal interface IReceivedResult
{
    byte[] ReceivedBytes { get; }
}
