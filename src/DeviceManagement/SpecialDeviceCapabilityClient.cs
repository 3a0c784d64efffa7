/*
 * Answers capability queries for either kind of endpoint. For an IPEndPoint it defers to a wrapped
 * IDeviceCapabilityClient. For a MacEndPoint it asks the discovery client for the device and reads
 * the SupportsKeyBasedSecurity flag from the reply. The HSC session query is forwarded to the
 * wrapped client whatever the endpoint type.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;
namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    
    using Amc.Communications.Discovery;
    
    using Amc.Communications.Layers.Discovery;
    
    internal sealed class SpecialDeviceCapabilityClient : IDeviceCapabilityClient
    {
        private readonly EndPoint _endPoint;

        private readonly IInternalAmcDiscoveryClient _internalAmcDiscoveryClient;

        private readonly IDeviceCapabilityClient _deviceCapabilityClient;

        public SpecialDeviceCapabilityClient(EndPoint endPoint, IInternalAmcDiscoveryClient internalAmcDiscoveryClient, IDeviceCapabilityClient deviceCapabilityClient)
        {
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof (endPoint));
            _internalAmcDiscoveryClient = internalAmcDiscoveryClient ?? throw new ArgumentNullException(nameof (internalAmcDiscoveryClient));
            // A MAC endpoint has no session, so it comes without a wrapped client.
            _deviceCapabilityClient = deviceCapabilityClient ?? (endPoint is MacEndPoint ? null : throw new ArgumentNullException(nameof (deviceCapabilityClient)));
        }

        public async Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // No timeout is added on this path; only the caller's token is passed on to the
            // wrapped client.
            if (_endPoint is IPEndPoint) 
            { 
                return await _deviceCapabilityClient.IsSmartSecSupportedAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (_endPoint is MacEndPoint macEndPoint)
            {
                using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

                // Here the discovery reply's Flags decide the answer: for example, a reply whose
                // Flags lack SupportsKeyBasedSecurity gives false.
                return (await _internalAmcDiscoveryClient.DiscoverAmcAsync(macEndPoint, linkedCancellationSource.Token)
                        .ConfigureAwait(continueOnCapturedContext: false)).Flags
                    .HasFlag(DiscoveryPacketFlags.SupportsKeyBasedSecurity);
            } 

            // Reached for any endpoint that is neither an IPEndPoint nor a MacEndPoint.
            throw new InvalidOperationException("Invalid endpoint type");

        }

        public Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Forwarded for every endpoint type, with no timeout of its own.
            return _deviceCapabilityClient.IsHscSessionActiveAsync(cancellationToken);
        }
    }
}
