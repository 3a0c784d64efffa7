/*
 * HSC commands and their responses over the plain UDP transport of a device, beside the SDEB
 * traffic. Responses are read with the DKey of the last command sent. The session check fetches
 * the master key for the DKey generator once it finds a session.
 */
using System.Net;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class HostSecureClient : IHostSecureClient
{
    private readonly ITransportLayer _udpTransportLayer;
    private readonly EndPoint _endPoint;
    private readonly IHostSecureMasterKeyProvider _masterKeyProvider;
    private readonly IHostSecureCommandSerializer _serializer;
    private byte[] _dKey;

    public HostSecureClient(ITransportLayer udpTransportLayer, EndPoint endPoint, IHostSecureMasterKeyProvider masterKeyProvider)
    {
        _udpTransportLayer = udpTransportLayer ?? throw new ArgumentNullException(nameof(udpTransportLayer));
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        _masterKeyProvider = masterKeyProvider ?? throw new ArgumentNullException(nameof(masterKeyProvider));
        _serializer = new HostSecureCommandSerializer(new HostSecureCryptography());
        HostSecureDKeyGenerator = new HostSecureDKeyGenerator(null);
    }

    public IHostSecureDKeyGenerator HostSecureDKeyGenerator { get; private set; }

    public ISaltGenerator SaltGenerator { get; } = new SaltGenerator();

    public IObservable<IHostSecureCommandResponse> WhenPacketReceived =>
        _udpTransportLayer.WhenPacketReceived.Select(result => result.ReceivedBytes)
            .Where(HostSecureCommandSerializer.IsHostSecureFrame)
            .Select(frame => _serializer.Deserialize(frame, _dKey));

    public async Task<(bool IsHscSessionActive, OsUpgradeReply OsUpgradeReply)> IsHscSessionActiveAsync(CancellationToken cancellationToken)
    {
        var reply = await _udpTransportLayer.IsHscSessionActiveAsync(cancellationToken).ConfigureAwait(false);
        if (reply.IsHscSessionActive)
        {
            // The master key is fetched here, as the DKey generation that follows is synchronous.
            HostSecureDKeyGenerator = new HostSecureDKeyGenerator(await _masterKeyProvider.GetMasterKeyAsync(_endPoint, cancellationToken).ConfigureAwait(false));
        }

        return reply;
    }

    public Task SendAsync(IHostSecureCommand packet, CancellationToken cancellationToken)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }

        _dKey = packet.HostSecureKey.Key;
        return _udpTransportLayer.SendAsync(_serializer.Serialize(packet), cancellationToken);
    }
}
