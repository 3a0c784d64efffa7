using System;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    /// <summary>
    /// Identifies a service.
    /// </summary>
    internal readonly struct ServiceIdentifier : IEquatable<ServiceIdentifier>
    {
        /// <summary>
        /// Creates a new instance of this struct.
        /// </summary>
        /// <param name="serviceId">Id of service.</param>
        /// <param name="serviceLayer">Layer to which the service belongs to.</param>
        public ServiceIdentifier(byte serviceId, ServiceLayer serviceLayer)
        {
            ServiceId = serviceId;
            ServiceLayer = serviceLayer;
        }

        /// <summary>
        /// Service ID.
        /// </summary>
        public byte ServiceId { get; }

        /// <summary>
        /// Layer to which the service belongs to.
        /// </summary>
        public ServiceLayer ServiceLayer { get; }

        /// <summary>
        /// Gets a service identifier to access the service inventory service on the normal layer.
        /// </summary>
        public static ServiceIdentifier Inventory { get; } = new ServiceIdentifier(0x00, ServiceLayer.Normal);

        /// <summary>
        /// Gets a service identifier to access the DTLS transport on the normal layer.
        /// </summary>
        public static ServiceIdentifier Dtls { get; } = new ServiceIdentifier(0x10, ServiceLayer.Normal);

        /// <summary>
        /// Gets a service identifier to access the service inventory service on the secure layer.
        /// </summary>
        public static ServiceIdentifier SecureInventory { get; } = new ServiceIdentifier(0x00,ServiceLayer.Secure);

        /// <summary>
        /// Gets a service identifier to access the network configuration service on the secure layer.
        /// </summary>
        public static ServiceIdentifier NetworkConfiguration { get; } = new ServiceIdentifier(0x10, ServiceLayer.Secure);

        /// <summary>
        /// Gets a service identifier to access the key management service on the secure layer.
        /// </summary>
        public static ServiceIdentifier KeyManagement { get; } = new ServiceIdentifier(0x11, ServiceLayer.Secure);

        /// <summary>
        /// Gets a service identifier to access the access control management service on the secure layer.
        /// </summary>
        public static ServiceIdentifier AccessControlManagement { get; } = new ServiceIdentifier(0x12, ServiceLayer.Secure);

        /// <summary>
        /// Equality needs both ID and layer, so 0x10 on Normal (DTLS) differs from 0x10 on Secure
        /// (network configuration).
        /// </summary>
        public bool Equals(ServiceIdentifier other)
        {
            return ServiceId == other.ServiceId && ServiceLayer == other.ServiceLayer;
        }

        public override bool Equals(object obj)
        {
            return obj is ServiceIdentifier other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 spreads the ID before mixing in the layer; unchecked permits
                // overflow. Example: ID 0x10 on Secure gives 16*397 ^ 1 = 6353.
                return (ServiceId.GetHashCode() * 397) ^ (byte)ServiceLayer;
            }
        }

        public static bool operator ==(ServiceIdentifier left, ServiceIdentifier right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ServiceIdentifier left, ServiceIdentifier right)
        {
            return !left.Equals(right);
        }
    }
}
