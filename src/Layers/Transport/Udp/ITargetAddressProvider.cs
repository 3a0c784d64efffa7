/*
 * The endpoint that server-side sends go to, shared by the UDP server layer and its adapter.
 */
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

internal interface ITargetAddressProvider
{
    EndPoint TargetAddress { get; set; }
}
