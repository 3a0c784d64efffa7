/*
 * Holds the single endpoint that server-side sends go to; the server layer and its adapter share
 * it and both write to it.
 */
using System.Net;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class TargetAddressProvider : ITargetAddressProvider
{
    public EndPoint TargetAddress { get; set; }
}
