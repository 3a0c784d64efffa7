#region

using System;
using System.Net;
using JetBrains.Annotations;

#endregion

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    internal sealed class UdpTransportLayerFactory : IUdpTransportLayerFactory
    {
        public IUdpTransportLayer Create([NotNull] EndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            if (!(endPoint is IPEndPoint ipEndPoint))
            {
                throw new ArgumentException("Invalid IPEndPoint type", nameof(endPoint));
            }

            return new UdpTransportLayer(ipEndPoint, new AmcUdpClient());
        }
    }
}
