/*
 * Tests device management and capability clients against a StandInDevice on loopback, each test
 * bounded by its own 30-second cancellation token. The cold-start theory opens a fresh
 * DeviceManagementClientFactory session for each cold start and waits for the device's restart
 * before going on. The failure test makes the device answer with a different packet type. The
 * capability tests check that SmartSec support is read from the device, once over a session and
 * once from a discovery reply found by MAC address. The class belongs to the "Sessions"
 * collection, so xunit does not run it in parallel with other classes of that collection.
 */
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

[Collection("Sessions")]
public class DeviceManagementTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ColdStartCompletesWhenTheDeviceAnswersQ2AgainInANewSession(bool smartSec)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(smartSec, timeout.Token);

        // Two rounds, with the session disposed at the end of each: the second shows the device
        // answers a cold start again after its restart, in a session opened afresh.
        for (var coldStart = 0; coldStart < 2; coldStart++)
        {
            using var session = await new DeviceManagementClientFactory(new FixedKeyProvider()).CreateClientSessionAsync(device.EndPoint, timeout.Token);
            await session.Client.RunColdStartAsync(timeout.Token);
            // Waits for the device to come back before the loop opens the next session or the test
            // ends.
            await StandInDevice.WaitForRestartAsync(timeout.Token);
        }
    }

    [Fact]
    public async Task ColdStartFailsWhenTheDeviceAnswersAnotherType()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // coldStartReplyType "q3" makes the device answer the cold start with a type other than
        // the one the client waits for, so RunColdStartAsync must throw.
        using var device = await StandInDevice.StartAsync(true, timeout.Token, coldStartReplyType: "q3");

        using var session = await new DeviceManagementClientFactory(new FixedKeyProvider()).CreateClientSessionAsync(device.EndPoint, timeout.Token);
        await Assert.ThrowsAsync<DeviceOperationFailedException>(() => session.Client.RunColdStartAsync(timeout.Token));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SmartSecSupportFollowsTheDevice(bool smartSec)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(smartSec, timeout.Token);

        using var session = await new DeviceCapabilityClientFactory().CreateClientSessionAsync(device.EndPoint, timeout.Token);
        Assert.Equal(smartSec, await session.Client.IsSmartSecSupportedAsync(timeout.Token));
    }

    [Fact]
    public async Task SmartSecSupportByMacAddressComesFromTheDiscoveryReply()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(true, timeout.Token);

        // No session is opened here. The client gets a MacEndPoint and an
        // InternalAmcDiscoveryClient aimed at the device's endpoint, so the SmartSec answer can
        // only come from the discovery reply matched by MAC.
        var client = new SpecialDeviceCapabilityClient(
            new MacEndPoint(device.MacAddress), new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory(), device.EndPoint), null);
        Assert.True(await client.IsSmartSecSupportedAsync(timeout.Token));
    }
}
