/*
 * Sends a cold start command to a device over an access client session and checks the type of the
 * reply. The endpoint must be an IPEndPoint. Then, under a single DefaultTimeIntervals.Timeout
 * deadline, it opens an access session and builds the request packet from fixed type and data
 * constants. It passes that packet, together with the session's received-packet stream, to
 * ResendUntilReplyAvailableAsync. A missing reply, or a reply of any other type, raises
 * DeviceOperationFailedException.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    
    using Amc.Communications.AccessManagement;
    
    using Amc.Communications.Exceptions;
    
    internal sealed class DeviceManagementClient : IDeviceManagementClient
    {
        private const string _coldStartRequestPacketType = "l9";

        private const string _coldStartReplyPacketType = "q2";

        private const string _coldStartPacketData = "000000020000";

        private readonly EndPoint _endPoint;

        private readonly IAccessClientFactory _accessClientFactory;

        public DeviceManagementClient(EndPoint endPoint, IAccessClientFactory accessClientFactory)
        {
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof (endPoint));
            _accessClientFactory = accessClientFactory ?? throw new ArgumentNullException(nameof (accessClientFactory));
        }

        public async Task RunColdStartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The endpoint type is checked before any timer or session is created, so an
            // unsupported endpoint fails at once.
            if (!(_endPoint is IPEndPoint))
            {
                throw new NotSupportedException("Only IPEndpoint is supported.");
            }

            using CancellationTokenSource linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One deadline covers both opening the access session and waiting for the reply.
            linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

            using IClientSession<IAccessClient> accessClient = await _accessClientFactory.CreateAsync(_endPoint, linkedCancellationSource.Token).ConfigureAwait(continueOnCapturedContext: false);
             // The first packet the device sends back is its reply to the cold start; the check
             // below tells "q2" from any other type.
             var coldStartReplyPacketContext = accessClient.Client.WhenPacketReceived;
             IAccessPacket coldStartRequestPacketContext = accessClient.Client.AccessPacketCreator.CreatePacket(_coldStartRequestPacketType, _coldStartPacketData);
            
            var replyColdStart = await accessClient.Client.ResendUntilReplyAvailableAsync(coldStartRequestPacketContext, coldStartReplyPacketContext, linkedCancellationSource.Token)
                .ConfigureAwait(continueOnCapturedContext: false);
            // The null-conditional turns a null reply into a null type, which also fails the
            // comparison, so both cases throw the same exception. The using declaration disposes
            // the session either way.
            if (replyColdStart?.Type != _coldStartReplyPacketType)
            {
                throw new DeviceOperationFailedException("Failed to run the cold start command on target AMC.");
            }
        }
    }
}
