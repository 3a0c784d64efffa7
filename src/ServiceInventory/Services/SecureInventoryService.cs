/*
 * Answers secure inventory queries that arrive on a secure multiplex layer. Every packet for
 * SecureInventory gets a reply on the same layer with the ids of Inventory, NetworkConfiguration,
 * KeyManagement and AccessControlManagement, which are the bytes 0, 16, 17 and 18. The reply goes
 * back through the layer itself, not to an address. The subscription made in the constructor lasts
 * until Dispose.
 */
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory.Services;

/// <summary>
/// AMC Secure Inventory service. Responds with supported services list over the secure multiplex layer.
/// </summary>
internal sealed class SecureInventoryService : ISecureInventoryService
{
    private readonly IMultiplexLayer _secureMultiplexLayer;
    private readonly IDisposable _subscription;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="secureMultiplexLayer">Secure multiplex layer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="secureMultiplexLayer"/> is null.</exception>
    public SecureInventoryService(IMultiplexLayer secureMultiplexLayer)
    {
        _secureMultiplexLayer = secureMultiplexLayer ?? throw new ArgumentNullException(nameof(secureMultiplexLayer));

        _subscription = _secureMultiplexLayer.WhenPacketReceived.Subscribe(OnPacketReceived);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _subscription?.Dispose();
    }

    private void OnPacketReceived(MultiplexPacket? multiplexPacket)
    {
        // A null packet makes the condition false and is ignored. The match needs (0, Secure), so
        // a plain Inventory packet arriving here gets no reply.
        if (multiplexPacket?.Service == ServiceIdentifier.SecureInventory)
        {
            // supported services are Inventory, NetworkConfiguration, KeyManagement and AccessControlManagement
            var supportedServicesPacket = new byte[] {
                ServiceIdentifier.Inventory.ServiceId, 
                ServiceIdentifier.NetworkConfiguration.ServiceId,
                ServiceIdentifier.KeyManagement.ServiceId,
                ServiceIdentifier.AccessControlManagement.ServiceId };

            // The handler is synchronous, so it starts the send without waiting for it to finish.
            SendAsync(supportedServicesPacket).WaitAsync(CancellationToken.None);
        }
    }

    private Task SendAsync(byte[] buffer, CancellationToken cancellationToken = default)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        // An empty list is refused, so every reply carries at least one id.
        if (buffer.Length == 0)
        {
            throw new ArgumentException("Value cannot be an empty collection.", nameof(buffer));
        }

        // The reply is tagged SecureInventory so the asking client's filter on that service picks
        // it up.
        var muxPacket = new MultiplexPacket(ServiceIdentifier.SecureInventory, buffer);

        return _secureMultiplexLayer.SendAsync(muxPacket, cancellationToken);
    }
}
