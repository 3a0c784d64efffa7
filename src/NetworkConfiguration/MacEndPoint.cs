namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    /// <summary>
    /// Represents a <see cref="MacEndPoint"/> class used for SmartSec Authentication.
    /// </summary>
    /// <seealso cref="PhysicalAddress" />
    /// <seealso cref="AddressFamily" />
    /// <seealso cref="EndPoint" />
    public sealed class MacEndPoint : EndPoint
    {
        /// <summary>
        /// Gets the Hardware address.
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the Address family of MAC address.
        /// </summary>
        public override AddressFamily AddressFamily { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MacEndPoint"/> class.
        /// </summary>
        /// <param name="macAddress">The Mac address.</param>
        public MacEndPoint(PhysicalAddress macAddress)
            : this(macAddress, AddressFamily.Unspecified)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MacEndPoint"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// macAddress
        /// or
        /// addressFamily.
        /// </exception>
        /// <param name="macAddress">The Mac address.</param>
        /// <param name="addressFamily">The address family unit.</param>
        public MacEndPoint(PhysicalAddress macAddress, AddressFamily addressFamily)
        {
            // A MAC end point always requires a MAC address.
            MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
            // Only AddressFamily.Unspecified is accepted, so every instance has that family and
            // equality comes down to the MAC address.
            if (addressFamily != AddressFamily.Unspecified)
            {
                throw new ArgumentException("Invalid address family.", nameof(addressFamily));
            }

            AddressFamily = addressFamily;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="comparand">The compare and.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object comparand)
        {
            var macEndPoint = comparand as MacEndPoint;
            if (macEndPoint == null)
            {
                return false;
            }

            // Equal only to another MacEndPoint; an IP end point with any value never matches.
            return Equals(AddressFamily, macEndPoint.AddressFamily)
                   && Equals(MacAddress, macEndPoint.MacAddress);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Int32" /> that represents the hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes the text form ignoring case, so instances that compare equal also give the
            // same hash.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The text form is the address family, a slash, then the MAC address text.
            return $"{AddressFamily}/{MacAddress}";
        }
    }
}
