/*
 * Builds one client-role DTLS transport layer per endpoint on top of that endpoint's multiplex
 * layer. Each Create wires a fresh chain: the multiplex layer feeds a DatagramTransportAdapter, a
 * DtlsClient runs the handshake over it using a DtlsPskIdentity, and a DatagramTransportLayer
 * exposes the result. The key provider is wrapped so the layer can later report which key path the
 * handshake took.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Repositories;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

internal sealed class DtlsTransportLayerFactory : IDtlsTransportLayerFactory
{
   private readonly IDeviceCommunicationKeyProvider _deviceCommunicationKeyProvider;
   private readonly IKeyHandlingAdapter _keyHandlingAdapter;
   private readonly IAmcMetadataRepository _amcMetadataRepository;

   public DtlsTransportLayerFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider, IKeyHandlingAdapter keyHandlingAdapter)
   {
      _deviceCommunicationKeyProvider = deviceCommunicationKeyProvider ?? throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
      _keyHandlingAdapter = keyHandlingAdapter ?? throw new ArgumentNullException(nameof(keyHandlingAdapter));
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

      // A new wrapper for each layer keeps each connection's key-type record separate.
      var detectingProvider = new KeyDetectingKeyProvider(_deviceCommunicationKeyProvider);
      var datagramTransportAdapter = new DatagramTransportAdapter(multiplexLayer);
      var dtlsClient = new DtlsClient(new DtlsPskIdentity(detectingProvider, _keyHandlingAdapter, endPoint, _amcMetadataRepository), datagramTransportAdapter);
      return new DatagramTransportLayer(dtlsClient, () => detectingProvider.UsedKeyType);
   }

   /// <summary>
   /// Passes calls through while remembering which kind of key was last requested; the value stays
   /// Unknown until the identity processes a hint.
   /// </summary>
   private sealed class KeyDetectingKeyProvider : IDeviceCommunicationKeyProvider
   {
      private readonly IDeviceCommunicationKeyProvider _wrappedProvider;

      public KeyDetectingKeyProvider(IDeviceCommunicationKeyProvider wrappedProvider)
      {
         _wrappedProvider = wrappedProvider ?? throw new ArgumentNullException(nameof(wrappedProvider));
         UsedKeyType = DtlsKeyType.Unknown;
      }

      public DtlsKeyType UsedKeyType { get; private set; }

      public Task<(byte[] customKey, byte[] _)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
      {
         UsedKeyType = DtlsKeyType.CustomKey;
         return _wrappedProvider.GetCustomKeyAsync(endPoint, cancellationToken);
      }

      public Task<(byte[] provisionKey, bool isProvisionKeyFixed)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
      {
         UsedKeyType = DtlsKeyType.ProvisionKey;
         return _wrappedProvider.GetProvisionKeyAsync(endPoint, cancellationToken);
      }
   }
}
