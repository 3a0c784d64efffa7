/*
 * Builds a device-side communication stack for tests and exposes its three connection callbacks as
 * awaitable tasks. StartAsync constructs the stack on loopback with a port from TestPorts and the
 * fixed serial number and MAC address, then initializes it before returning, so callers receive a
 * stack that is already set up. Each callback completes its TaskCompletionSource with
 * TrySetResult, so a repeated callback is ignored rather than throwing. FixedKeyProvider is the
 * host-side counterpart handed to client factories: it offers no provision key yet reports
 * provisioning as still needed, and it offers no custom key or captcha.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// A device stack from DeviceCommunicationStackFactory on 127.0.0.1 and a free port, with the
/// fixed key, and its DTLS callbacks as tasks.
/// </summary>
internal sealed class DeviceStack : IDisposable
{
    public const string SerialNumber = "12345678901234";

    public static readonly PhysicalAddress MacAddress = PhysicalAddress.Parse("0012AB34CD56");

    private DeviceStack(bool smartSec)
    {
        EndPoint = new IPEndPoint(IPAddress.Loopback, TestPorts.Next());
        // The endpoint is passed both as separate address and port and again whole. The three
        // lambdas complete Established, Faulted and Closed, in that order, and the last argument
        // switches SmartSec.
        Stack = DeviceCommunicationStackFactory.Create(new AmcConfiguration(
            EndPoint.Address,
            EndPoint.Port,
            SerialNumber,
            MacAddress,
            new FixedKeyDeviceKeyProvider(),
            EndPoint,
            () => Established.TrySetResult(),
            () => Faulted.TrySetResult(),
            () => Closed.TrySetResult(),
            smartSec));
    }

    public IPEndPoint EndPoint { get; }

    public IDeviceCommunicationStack Stack { get; }

    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting test code from running inline on the stack's
    /// callback thread when the callback calls TrySetResult.
    /// </summary>
    public TaskCompletionSource Established { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource Faulted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<DeviceStack> StartAsync(bool smartSec, CancellationToken cancellationToken)
    {
        var device = new DeviceStack(smartSec);
        await device.Stack.InitializeAsync(cancellationToken);
        return device;
    }

    public void Dispose() => Stack.Dispose();

    /// <summary>
    /// Reports the fixed key kind for every endpoint and returns null for both the display key and
    /// the communication key.
    /// </summary>
    private sealed class FixedKeyDeviceKeyProvider : IDeviceKeyProvider
    {
        public DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint) => DeviceKeyKind.FixedKey;

        public string GetDisplayKey(IPEndPoint endPoint) => null;

        public byte[] GetDeviceCommunicationKey(IPEndPoint endPoint) => null;
    }
}

/// <summary>
/// The host's key provider for a device that still uses its fixed key.
/// </summary>
internal sealed class FixedKeyProvider : IDeviceCommunicationKeyProvider
{
    /// <summary>
    /// (null, true): no provision key is available, yet the provisioning step is reported as still
    /// needed.
    /// </summary>
    public Task<(byte[] ProvisionKey, bool IsStillNeeded)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        => Task.FromResult<(byte[], bool)>((null, true));

    public Task<(byte[] CustomKey, byte[] CustomCaptcha)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        => Task.FromResult<(byte[], byte[])>((null, null));
}
