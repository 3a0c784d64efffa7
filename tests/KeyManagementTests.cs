using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.KeyManagement;
using Xunit;
using DeriveDck = Ixdalin.Security.SmartSec.KeyHandling.DeviceCommunicationKey;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Key management between KeyManagementClientFactory and a device stack on 127.0.0.1.
/// </summary>
[Collection("Sessions")]
public class KeyManagementTests
{
    private const string Serial = "12345678901234";
    private static readonly PhysicalAddress Mac = PhysicalAddress.Parse("0011223344AA");
    private static readonly byte[] Master = Encoding.ASCII.GetBytes("master credential");

    [Fact]
    public async Task ChangeCredentialDeliversTheDerivedKeyAndCompletesOnTheDevicesReply()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // A FixedKey device is expected to make the session use the provisioning key, as the
        // assertion below checks.
        var (stack, endPoint) = await StartDeviceAsync(DeviceKeyKind.FixedKey, true, timeout.Token);
        using var device = stack;
        // FirstAsync().ToTask subscribes right away, so the device's first key change is captured
        // even though the session is opened afterwards.
        var received = stack.KeyManagementService.WhenKeyChangeReceived.FirstAsync().ToTask(timeout.Token);
        using var session = await new KeyManagementClientFactory(new HostKeys()).CreateClientSessionAsync(endPoint, timeout.Token);
        Assert.Equal(DeviceKeyType.ProvisionKey, session.Client.UsedDeviceKeyType);

        var change = session.Client.ChangeCredentialAsync(Master, timeout.Token);

        // 16 key bytes derived from the master credential, MAC and serial, then the 2 version bytes.
        Assert.Equal(DeriveDck.Derive(Master, Mac, Serial).Concat(new byte[2]), await received);
        // While the change is still waiting for the device's reply, a second operation on the same
        // client is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Client.ClearCredentialAsync(timeout.Token));
        // The change has delivered its payload but stays pending until the device answers.
        Assert.False(change.IsCompleted);
        // Status byte 0 completes the pending change.
        await stack.KeyManagementService.SendAsync(new byte[] { 0 }, timeout.Token);
        await change;
    }

    [Fact]
    public async Task ClearCredentialDeliversItsRequestAndFailsOnAFailureReply()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (stack, endPoint) = await StartDeviceAsync(DeviceKeyKind.FixedKey, true, timeout.Token);
        using var device = stack;
        var received = stack.KeyManagementService.WhenKeyChangeReceived.FirstAsync().ToTask(timeout.Token);
        using var session = await new KeyManagementClientFactory(new HostKeys()).CreateClientSessionAsync(endPoint, timeout.Token);

        var clear = session.Client.ClearCredentialAsync(timeout.Token);

        // A clear sends 18 zero bytes, the same length as a change: 16 key bytes plus 2 version
        // bytes.
        Assert.Equal(new byte[18], await received);
        // Status byte 1 fails the clear, and the exception carries that byte as its Code.
        await stack.KeyManagementService.SendAsync(new byte[] { 1 }, timeout.Token);
        var failure = await Assert.ThrowsAsync<DeviceOperationFailedException>(() => clear);
        Assert.Equal((byte)1, failure.Code);
    }

    [Fact]
    public async Task SessionOpenedWithTheChangedKeyReportsCustomKey()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // A device that already holds the custom key makes the session report CustomKey.
        var (stack, endPoint) = await StartDeviceAsync(DeviceKeyKind.CustomKey, true, timeout.Token);
        using var device = stack;

        using var session = await new KeyManagementClientFactory(new HostKeys()).CreateClientSessionAsync(endPoint, timeout.Token);

        Assert.Equal(DeviceKeyType.CustomKey, session.Client.UsedDeviceKeyType);
    }

    [Fact]
    public async Task FactoryFailsWithNotSupportedWhenSmartSecIsOff()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // With SmartSec off, the factory does not open a session at all.
        var (stack, endPoint) = await StartDeviceAsync(DeviceKeyKind.FixedKey, false, timeout.Token);
        using var device = stack;

        await Assert.ThrowsAsync<NotSupportedException>(
            () => new KeyManagementClientFactory(new HostKeys()).CreateClientSessionAsync(endPoint, timeout.Token));
    }

    [Fact]
    public async Task StandInDeviceUsesTheChangedKeyForEveryLaterSessionAndTheFixedKeyAfterAClear()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var device = await StandInDevice.StartAsync(true, timeout.Token);
        var factory = new KeyManagementClientFactory(new HostKeys());
        using (var session = await factory.CreateClientSessionAsync(device.EndPoint, timeout.Token))
        {
            await session.Client.ChangeCredentialAsync(Master, timeout.Token);
        }

        // Each session end makes the device restart its stack, so every next session waits before
        // it connects.
        await StandInDevice.WaitForRestartAsync(timeout.Token);

        using (var session = await factory.CreateClientSessionAsync(device.EndPoint, timeout.Token))
        {
            Assert.Equal(DeviceKeyType.CustomKey, session.Client.UsedDeviceKeyType);
        }

        await StandInDevice.WaitForRestartAsync(timeout.Token);

        using (var session = await factory.CreateClientSessionAsync(device.EndPoint, timeout.Token))
        {
            // The custom key still holds after a second restart, and the clear is sent over this
            // custom-key session.
            Assert.Equal(DeviceKeyType.CustomKey, session.Client.UsedDeviceKeyType);
            await session.Client.ClearCredentialAsync(timeout.Token);
        }

        await StandInDevice.WaitForRestartAsync(timeout.Token);

        using var afterClear = await factory.CreateClientSessionAsync(device.EndPoint, timeout.Token);
        // After the clear, the device falls back to the fixed key.
        Assert.Equal(DeviceKeyType.ProvisionKey, afterClear.Client.UsedDeviceKeyType);
    }

    private static async Task<(IDeviceCommunicationStack Stack, IPEndPoint EndPoint)> StartDeviceAsync(
        DeviceKeyKind keyKind, bool smartSec, CancellationToken cancellationToken)
    {
        // A port that was free when probed becomes the device's own port and endpoint.
        var endPoint = new IPEndPoint(IPAddress.Loopback, TestPorts.Next());
        // The three callbacks do nothing, and the smartSec flag decides whether the factory test
        // sees NotSupportedException.
        var stack = DeviceCommunicationStackFactory.Create(new AmcConfiguration(
            IPAddress.Loopback, endPoint.Port, Serial, Mac, new DeviceKeys(keyKind), endPoint, () => { }, () => { }, () => { }, smartSec));
        await stack.InitializeAsync(cancellationToken);
        return (stack, endPoint);
    }

    /// <summary>
    /// The device uses the fixed key, or as custom key the one a change from <see cref="Master"/> sets.
    /// </summary>
    private sealed class DeviceKeys(DeviceKeyKind keyKind) : IDeviceKeyProvider
    {
        /// <summary>
        /// Every endpoint gets the kind this instance was created with.
        /// </summary>
        public DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint) => keyKind;

        public string GetDisplayKey(IPEndPoint endPoint) => null;

        /// <summary>
        /// The device's communication key is always the key derived from Master, the MAC and the
        /// serial, the same value the change test expects the device to receive.
        /// </summary>
        public byte[] GetDeviceCommunicationKey(IPEndPoint endPoint) => DeriveDck.Derive(Master, Mac, Serial);
    }

    /// <summary>
    /// The host asks for the fixed provisioning key, and offers <see cref="Master"/> as custom key.
    /// </summary>
    private sealed class HostKeys : IDeviceCommunicationKeyProvider
    {
        /// <summary>
        /// No provisioning key bytes are supplied, and the flag reports that the provisioning key
        /// is still needed.
        /// </summary>
        public Task<(byte[] ProvisionKey, bool IsStillNeeded)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default) =>
            Task.FromResult<(byte[], bool)>((null, true));

        /// <summary>
        /// Master is offered as the custom key, with no captcha.
        /// </summary>
        public Task<(byte[] CustomKey, byte[] CustomCaptcha)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default) =>
            Task.FromResult<(byte[], byte[])>((Master, null));
    }
}
