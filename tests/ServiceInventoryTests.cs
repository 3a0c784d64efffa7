/*
 * Runs a host service inventory client against a device-side InventoryService over loopback UDP.
 * The device side binds a UDP server layer to a free port and wraps it in an adapter the service
 * uses. The host connects a UDP layer to that port and queries through the Normal service layer.
 * The service is expected to report DTLS as supported and network configuration as not.
 */
using System.Net;
using System.Net.Sockets;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.ServiceInventory.Services;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

public class ServiceInventoryTests
{
    [Fact]
    public async Task HostInventoryClientGetsTheServicesTheDeviceAdvertises()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var deviceEndPoint = new IPEndPoint(IPAddress.Loopback, TestPorts.Next());
        var targetAddressProvider = new TargetAddressProvider();
        // The server layer and the adapter share one TargetAddressProvider.
        var server = new UdpServerTransportLayer(deviceEndPoint, new AmcSocketFactory().Create(ProtocolType.Udp), targetAddressProvider);
        await server.ConnectAsync(timeout.Token);
        using var adapter = new UdpServerTransportLayerAdapter(server, targetAddressProvider);
        using var inventoryService = new InventoryService(adapter);

        using var host = new UdpTransportLayerFactory().Create(deviceEndPoint);
        await host.ConnectAsync(timeout.Token);
        // Inventory queries go over the Normal service layer, not the Secure one.
        var client = new ServiceInventoryClientFactory().Create(new MultiplexLayer(ServiceLayer.Normal, host));

        Assert.True(await client.IsServiceSupportedAsync(ServiceIdentifier.Dtls, timeout.Token));
        Assert.False(await client.IsServiceSupportedAsync(ServiceIdentifier.NetworkConfiguration, timeout.Token));
    }
}
