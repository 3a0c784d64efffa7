/*
 * Listens on a secure multiplex layer for network configuration packets, decodes each 30-byte
 * payload into network settings, answers with a one-byte reply and publishes the decoded settings
 * to subscribers. The constructor subscribes HandleRequest to incoming packets. HandleRequest
 * drops other services and starts HandleRequestAsync without awaiting it. Dispose ends both the
 * subject and the subscription.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration.Services;

internal class NetworkConfigurationService : INetworkConfigurationService, IDisposable
{
    private const int _packetLength = 30;
    private readonly IMultiplexLayer _secureMultiplexLayer;
    private readonly INetworkSettingsSerializer _networkSettingsSerializer;
    private readonly Subject<NetworkSettings> _subject;
    private readonly IDisposable _subscription;

    /// <summary>
    /// Constructor for <see cref="NetworkConfigurationService"/>.
    /// </summary>
    /// <param name="secureMultiplexLayer">The <see cref="IMultiplexLayer"/> instance.</param>
    public NetworkConfigurationService(IMultiplexLayer secureMultiplexLayer)
    {
        _secureMultiplexLayer = secureMultiplexLayer ?? throw new ArgumentNullException(nameof(secureMultiplexLayer));
        _networkSettingsSerializer = new NetworkSettingsSerializer();
        _subject = new Subject<NetworkSettings>();
        // Subscribing here means packets can arrive before anyone subscribes to
        // WhenNetworkConfigurationChanged, and a Subject does not replay earlier values to later
        // subscribers.
        _subscription = _secureMultiplexLayer.WhenPacketReceived.Subscribe(HandleRequest);
    }

    /// <inheritdoc />
    public IObservable<NetworkSettings> WhenNetworkConfigurationChanged => _subject;

    /// <inheritdoc />
    public void Dispose()
    {
        _subject?.Dispose();
        _subscription?.Dispose();
    }

    private void HandleRequest(MultiplexPacket multiplexPacket)
    {
        if (multiplexPacket.Service == ServiceIdentifier.NetworkConfiguration)
        {
            // The returned task is not awaited, so this callback returns while decoding and
            // replying continue.
            HandleRequestAsync(multiplexPacket, CancellationToken.None);
        }
    }

    private async Task HandleRequestAsync(MultiplexPacket multiplexPacket, CancellationToken cancellationToken)
    {
        // Any length other than 30 gets UnsupportedLength without being decoded.
        if (multiplexPacket.Payload.Length != _packetLength)
        {
            await SendResponseAsync(Reply.UnsupportedLength).ConfigureAwait(false);
            return;
        }

        try
        {
            var configuration = _networkSettingsSerializer.Deserialize(multiplexPacket.Payload);
            // Ok is sent before subscribers see the settings. An exception from decoding, from
            // sending Ok or from a subscriber falls to the catch, which sends UndefinedError.
            await SendResponseAsync(Reply.Ok).ConfigureAwait(false);
            _subject.OnNext(configuration);
        }
        catch
        {
            await SendResponseAsync(Reply.UndefinedError).ConfigureAwait(false);
        }
    }

    private Task SendResponseAsync(Reply reply, CancellationToken cancellationToken = default)
    {
        // The reply is the enum's byte value, so Ok is 0, UndefinedError 1 and UnsupportedLength
        // 2.
        byte[] payload = { (byte)reply };
        var multiplexPacket = new MultiplexPacket(ServiceIdentifier.NetworkConfiguration, payload);
        return _secureMultiplexLayer.SendAsync(multiplexPacket, cancellationToken);
    }

    private enum Reply : byte
    {
        Ok,

        UndefinedError,

        UnsupportedLength,

        NonPrimaryHost,
    }
}
