using System;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

internal sealed class DeviceManagementClient : IDeviceManagementClient
{
    private const string _coldStartRequestPacketType = "l9";
    private const string _coldStartReplyPacketType = "q2";
    private const string _coldStartPacketData = "000000020000";

    private readonly EndPoint _endPoint;
    private readonly IAccessClientFactory _accessClientFactory;

    public DeviceManagementClient(EndPoint endPoint, IAccessClientFactory accessClientFactory)
    {
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        _accessClientFactory = accessClientFactory ?? throw new ArgumentNullException(nameof(accessClientFactory));
    }

    public async Task RunColdStartAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        if (_endPoint is not IPEndPoint)
        {
            throw new NotSupportedException("Only IPEndpoint is supported.");
        }

        using CancellationTokenSource linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

        using IClientSession<IAccessClient> accessClient = await _accessClientFactory.CreateAsync(_endPoint, linkedCancellationSource.Token).ConfigureAwait(false);

        var client = accessClient.Client;
        IObservable<IAccessPacket> whenPacketReceived = client.WhenPacketReceived.Where(p => string.Equals(p.Type, _coldStartReplyPacketType, StringComparison.Ordinal));
        IAccessPacket message = client.AccessPacketCreator.CreatePacket(_coldStartRequestPacketType, _coldStartPacketData);
        var response = await client.ResendUntilReplyAvailableAsync(message, whenPacketReceived, linkedCancellationSource.Token).ConfigureAwait(false);
        if (response?.Type != _coldStartReplyPacketType)
        {
            throw new DeviceOperationFailedException("Failed to run the cold start command on target AMC.");
        }
    }
}
