/*
 * Changes and clears a device's communication credential over the KeyManagement service (17) of
 * the Secure multiplex layer. A change sends the device communication key derived from the master
 * credential and the device's salt (MAC address and serial number, stored by the DTLS handshake),
 * serialized as 16 key bytes and 2 version bytes; a clear sends the same record with an all-zero
 * key. The request is resent until the device replies on the same service: a single status byte
 * 0 means done, any other reply fails with DeviceOperationFailedException, as for network
 * configuration. Only one operation may run at a time.
 */
using System.Net;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Repositories;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <inheritdoc/>
internal sealed class KeyManagementClient : IKeyManagementClient
{
    private const byte _success = 0;
    private const int _keyLength = 16;

    private readonly IMultiplexLayer _multiplexLayer;
    private readonly EndPoint _endPoint;
    private readonly IAmcMetadataRepository _amcMetadataRepository;
    private readonly IKeyHandlingAdapter _keyHandlingAdapter;
    private readonly IDeviceCommunicationKeySerializer _serializer;
    private int _isBusy;

    public KeyManagementClient(
        IMultiplexLayer multiplexLayer,
        DeviceKeyType usedDeviceKeyType,
        EndPoint endPoint,
        IAmcMetadataRepository amcMetadataRepository,
        IKeyHandlingAdapter keyHandlingAdapter,
        IDeviceCommunicationKeySerializer serializer)
    {
        _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
        UsedDeviceKeyType = usedDeviceKeyType;
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        _amcMetadataRepository = amcMetadataRepository ?? throw new ArgumentNullException(nameof(amcMetadataRepository));
        _keyHandlingAdapter = keyHandlingAdapter ?? throw new ArgumentNullException(nameof(keyHandlingAdapter));
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
    }

    /// <inheritdoc/>
    public DeviceKeyType UsedDeviceKeyType { get; }

    /// <inheritdoc/>
    public Task ChangeCredentialAsync(byte[] masterCredential, CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(() =>
        {
            var metadata = _amcMetadataRepository.GetByEndPoint(_endPoint)
                ?? throw new InvalidOperationException("No device communication salt is known for the device.");
            return new DeviceCommunicationKey(_keyHandlingAdapter.GetDck(masterCredential, metadata.Dcs));
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task ClearCredentialAsync(CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(() => new DeviceCommunicationKey(new byte[_keyLength]), cancellationToken);
    }

    private async Task RunExclusiveAsync(Func<DeviceCommunicationKey> createKey, CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _isBusy, 1) == 1)
        {
            throw new InvalidOperationException("There is already an ongoing operation.");
        }

        try
        {
            var keyManagement = ServiceIdentifier.KeyManagement;
            var request = new MultiplexPacket(keyManagement, _serializer.Serialize(createKey()));
            var replies = _multiplexLayer.WhenPacketReceived.Where(packet => packet.Service == keyManagement);
            var reply = await _multiplexLayer.ResendUntilReplyAvailableAsync(request, replies, cancellationToken)
                .ConfigureAwait(false);
            if (reply.Payload.Length != 1 || reply.Payload[0] != _success)
            {
                throw reply.Payload.Length == 0
                    ? new DeviceOperationFailedException("Key change not accepted by device.")
                    : new DeviceOperationFailedException("Key change not accepted by device.", reply.Payload[0]);
            }
        }
        finally
        {
            Volatile.Write(ref _isBusy, 0);
        }
    }
}
