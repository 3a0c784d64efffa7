/*
 * Builds one client-role DTLS transport layer per endpoint on top of that endpoint's multiplex
 * layer. Each Create wires a fresh chain: the multiplex layer feeds a DatagramTransportAdapter, a
 * DtlsClient runs the handshake over it using a DtlsPskIdentity, and a DatagramTransportLayer
 * exposes the result. The key provider is wrapped so the layer can later report which key path the
 * handshake took.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Repositories;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    /// <summary>
    /// Builds one transport per endpoint: a PSK identity over the multiplex layer and a provider
    /// wrapper that records which key kind was asked for.
    /// </summary>
    internal sealed class DtlsTransportLayerFactory : IDtlsTransportLayerFactory
    {
        private readonly IDeviceCommunicationKeyProvider _deviceCommunicationKeyProvider;

        private readonly IKeyHandlingAdapter _keyHandlingAdapter;

        private readonly IAmcMetadataRepository _amcMetadataRepository;

        public DtlsTransportLayerFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider, IKeyHandlingAdapter keyHandlingAdapter)
        {
            _deviceCommunicationKeyProvider = deviceCommunicationKeyProvider ?? throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
            _keyHandlingAdapter = keyHandlingAdapter ?? throw new ArgumentNullException(nameof(keyHandlingAdapter));
            // All layers share the process-wide metadata repository, so salts stored per endpoint
            // are visible across connections.
            // Assigned once, so every identity this factory creates writes salts into the same
            // repository instance.
            _amcMetadataRepository = AmcMetadataInMemoryRepository.GetInstance();
        }

        public IDtlsTransportLayer Create(EndPoint endPoint, IMultiplexLayer multiplexLayer)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            if (multiplexLayer == null)
            {
                throw new ArgumentNullException(nameof(multiplexLayer));
            }

            KeyDetectingKeyProvider detectingProvider = new KeyDetectingKeyProvider(_deviceCommunicationKeyProvider);
            DatagramTransportAdapter datagramTransport = new DatagramTransportAdapter(multiplexLayer);
            DtlsClient dtlsClient = new DtlsClient(
                new DtlsPskIdentity(detectingProvider, _keyHandlingAdapter,endPoint, _amcMetadataRepository), datagramTransport);

            // The key type is read lazily, so it stays Unknown until the server hint has triggered
            // a key lookup.
            // A new wrapper for each layer keeps each connection's key-type record separate.
            return new DatagramTransportLayer(dtlsClient, () => detectingProvider.UsedKeyType);
        }

        /// <summary>
        /// Records the kind of the last key request, so the transport can report which key type the
        /// handshake used.
        /// </summary>
        private sealed class KeyDetectingKeyProvider : IDeviceCommunicationKeyProvider
        {
            private readonly IDeviceCommunicationKeyProvider _wrappedProvider;

            public KeyDetectingKeyProvider(IDeviceCommunicationKeyProvider wrappedProvider)
            {
                _wrappedProvider = wrappedProvider ?? throw new ArgumentNullException(nameof(wrappedProvider));

                UsedKeyType = DtlsKeyType.Unknown;
            }

            public DtlsKeyType UsedKeyType
            {
                get;
                private set;
            }

            public Task<(byte[] CustomKey, byte[] CustomCaptcha)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
            {
                UsedKeyType = DtlsKeyType.CustomKey;
                return _wrappedProvider.GetCustomKeyAsync(endPoint, cancellationToken);
            }

            public Task<(byte[] ProvisionKey, bool IsStillNeeded)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
            {
                UsedKeyType = DtlsKeyType.ProvisionKey;
                return _wrappedProvider.GetProvisionKeyAsync(endPoint, cancellationToken);
            }
        }
    }
}
