namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System;

/// <summary>
/// This access management packet is used by AccessManagementClient.
/// </summary>
internal sealed class AccessManagementPacket : IAccessPacket
    {
        /// <summary>
        /// Constructor of <see cref="AccessManagementPacket"/>.
        /// </summary>
        /// <param name="type">Type of the packet.</param>
        public AccessManagementPacket(string type)
            : this(type, string.Empty)
        {
        }

        /// <summary>
        /// Constructor of <see cref="AccessManagementPacket"/>.
        /// </summary>
        /// <param name="type">Type of the packet.</param>
        /// <param name="data">Data of the packet.</param>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> or <paramref name="data"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="type"/> is not exactly 2 characters long.</exception>
        public AccessManagementPacket(string type, string data)
        {
            // The type is checked before data, so a null type reports the type argument even if
            // data is also null.
            this.Type = type ?? throw new ArgumentNullException(nameof(type));

            // Type codes are fixed at two characters, for example "AB"; an empty string or three
            // characters is rejected.
            if (type.Length != 2)
            {
                throw new ArgumentException("The type of an AccessControlManagement packet must be exactly 2 characters long.", nameof(type));
            }

            // An empty string is allowed and means a packet without payload; only null is
            // rejected.
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <inheritdoc/>
        public string Type { get; }

        /// <inheritdoc/>
        public string Data { get; }
    }
}
