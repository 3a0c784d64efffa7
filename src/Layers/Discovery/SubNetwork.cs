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
    /// Represents a subnet containing the subnet source address and all target addresses.
    /// </summary>
    internal sealed class SubNetwork
    {
        /// <summary>
        /// Gets the sources adress.
        /// </summary>
        /// <value>The source address.</value>
        public IPEndPoint SourceAddress { get; }

        /// <summary>
        /// Gets the target addresses.
        /// </summary>
        /// <value>The target addresses.</value>
        public IEnumerable<IPEndPoint> TargetAddresses { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubNetwork"/> class.
        /// </summary>
        /// <param name="sourceAddress">The source address.</param>
        /// <param name="targetAddresses">The target addresses.</param>
        /// <exception cref="System.ArgumentNullException">
        /// sourceAddress
        /// or
        /// targetAddresses
        /// </exception>
        public SubNetwork(IPEndPoint sourceAddress, IEnumerable<IPEndPoint> targetAddresses)
        {
            SourceAddress = sourceAddress ?? throw new ArgumentNullException(nameof(sourceAddress));
            // ToList runs the sequence once at construction, so later changes to the caller's
            // collection do not show up here; an empty sequence is accepted.
            TargetAddresses = targetAddresses?.ToList() ?? throw new ArgumentNullException(nameof(targetAddresses));
        }
    }
}
