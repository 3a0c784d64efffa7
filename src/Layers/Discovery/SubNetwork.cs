/*
 * Pairs one local endpoint with the remote endpoints on its subnetwork, rejecting null for either
 * and keeping a fixed copy of the targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Stores a local address together with the addresses of the same subnetwork.
    /// </summary>
    internal sealed class SubNetwork
    {
        /// <summary>
        /// Local host ethernet, wireless or virtual address.
        /// </summary>
        public IPEndPoint SourceAddress { get; }

        /// <summary>
        /// Collection of ip addresses and corresponding udp ports on a remote host.
        /// </summary>
        public IEnumerable<IPEndPoint> TargetAddresses { get; }

        public SubNetwork(IPEndPoint sourceAddress, IEnumerable<IPEndPoint> targetAddresses)
        {
            SourceAddress = sourceAddress ?? throw new ArgumentNullException(nameof(sourceAddress));
            // ToList runs the sequence once at construction, so later changes to the caller's
            // collection do not show up here; an empty sequence is accepted.
            TargetAddresses = targetAddresses?.ToList() ?? throw new ArgumentNullException(nameof(targetAddresses));
        }
    }
}
