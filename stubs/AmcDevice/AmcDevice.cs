/*
 * STAND-IN for an AMC device. A real device runs its own application, which answers the telegrams
 * this library only carries; that application can't be had here. This one is built on the
 * library's own DeviceCommunicationStackFactory, with SmartSec on or off, and answers:
 * - discovery requests, with its own configuration;
 * - the access telegram "l9" (cold start) with "q2", or with the type it was given, and the
 *   firmware telegrams (see AmcDeviceFirmware.cs);
 * - "os" with an OS telegram of its firmware state (see AmcDeviceFirmware.cs);
 * - with SmartSec off (the stack hands out plain datagrams only then) and an HSC session: the OS
 *   upgrade probe with an OsUpgradeReply, and the HSC commands GetSessionId and SwitchUnsecure,
 *   which ends the session. A command not sealed with its DKey gets a reject.
 * - with SmartSec on, a key change (service 17): an 18-byte record (16 key bytes, 2 version bytes)
 *   sets the custom key, one with a zero key clears it, and the reply is status 0; another length
 *   gets status 1. The key in force holds from the next session on.
 * When its DTLS session closes or faults, after a cold start and when it starts new firmware, it
 * disposes its stack and initializes a new one, which takes the next host session.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.Stubs;

/// <summary>
/// The HSC session a stand-in device holds: the master key its DKey comes from, its date and the session's identifier.
/// </summary>
public sealed class HscSession
{
    public HscSession(byte[] masterKey, string date, byte[] sessionId)
    {
        MasterKey = masterKey ?? throw new ArgumentNullException(nameof(masterKey));
        Date = date ?? throw new ArgumentNullException(nameof(date));
        SessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
    }

    public byte[] MasterKey { get; }

    public string Date { get; }

    public byte[] SessionId { get; }
}

public sealed partial class AmcDevice : IDisposable
{
    private readonly bool _smartSec;
    private readonly string _coldStartReplyType;
    private readonly SemaphoreSlim _restartLock = new SemaphoreSlim(1);
    private readonly CancellationTokenSource _stopped = new CancellationTokenSource();
    private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
    private readonly HostSecureCommandSerializer _hscSerializer = new HostSecureCommandSerializer(new HostSecureCryptography());
    private readonly DeviceKeyProvider _keys = new DeviceKeyProvider();
    private IDeviceCommunicationStack _stack;
    private int _stackGeneration;

    public AmcDevice(IPEndPoint endPoint, string serialNumber, PhysicalAddress macAddress, bool smartSec, HscSession hscSession = null, string coldStartReplyType = "q2")
    {
        EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
        MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
        HscSession = hscSession;
        _coldStartReplyType = coldStartReplyType;
        _smartSec = smartSec;
    }

    public IPEndPoint EndPoint { get; }

    public string SerialNumber { get; }

    public PhysicalAddress MacAddress { get; }

    /// <summary>
    /// The device's HSC session; null when it has none (any more).
    /// </summary>
    public HscSession HscSession { get; private set; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var generation = ++_stackGeneration;
        Action restart = () => _ = Task.Run(() => RestartAsync(generation));
        _stack = DeviceCommunicationStackFactory.Create(new AmcConfiguration(
            EndPoint.Address, EndPoint.Port, SerialNumber, MacAddress, _keys, EndPoint, () => { }, restart, restart, _smartSec));
        await _stack.InitializeAsync(cancellationToken).ConfigureAwait(false);
        _subscriptions.Add(_stack.DiscoveryService.WhenDiscoveryRequested.Subscribe(remote => _ = _stack.DiscoveryService.SendDiscoveryResponseAsync(
            new DiscoveryResponse(MacAddress, SerialNumber, "AMC" + SerialNumber, EndPoint.Port), remote, _stopped.Token)));
        _subscriptions.Add(_stack.AccessControlManagementService.WhenPacketReceived.Subscribe(packet => _ = AnswerAsync(packet)));
        if (_stack.TransparentClassicAccessService != null)
        {
            _subscriptions.Add(_stack.TransparentClassicAccessService.WhenPacketReceived
                .Where(HostSecureCommandSerializer.IsHostSecureFrame).Subscribe(frame => _ = AnswerHostSecureAsync(frame)));
        }

        if (_stack.KeyManagementService != null)
        {
            _subscriptions.Add(_stack.KeyManagementService.WhenKeyChangeReceived.Subscribe(record => _ = AnswerKeyChangeAsync(record)));
        }
    }

    public void Dispose()
    {
        _stopped.Cancel();
        _restartLock.Wait();
        StopStack();
        _restartLock.Release();
    }

    private void StopStack()
    {
        _subscriptions.ForEach(subscription => subscription.Dispose());
        _subscriptions.Clear();
        _stack?.Dispose();
    }

    /// <summary>
    /// Restarts the device when its DTLS session closed or faulted, or when it restarts itself: a new stack takes the
    /// next host session. A call from a stack that has already been replaced does nothing.
    /// </summary>
    private async Task RestartAsync(int generation)
    {
        await _restartLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (generation == _stackGeneration && !_stopped.IsCancellationRequested)
            {
                StopStack();
                await StartAsync(_stopped.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            _restartLock.Release();
        }
    }

    private Task AnswerAsync(IAccessPacket packet)
    {
        return packet.Type switch
        {
            "l9" => AnswerFirmwareTelegramAsync(packet.Data),
            OsUpgradeReply.PacketType when packet.Data == OsUpgradeReply.RequestData => AnswerOsUpgradeAsync(),
            "os" => AnswerOsTelegramAsync(),
            _ => Task.CompletedTask,
        };
    }

    private Task AnswerOsUpgradeAsync()
    {
        var session = HscSession;
        if (session == null || _stack.TransparentClassicAccessService == null)
        {
            return Task.CompletedTask;
        }

        var reply = new OsUpgradeReply(SerialNumber, session.Date).ToPacket(isHscSessionActive: true);
        return _stack.TransparentClassicAccessService.SendAsync(new SdebPacketSerializer().Serialize(reply), _stopped.Token);
    }

    private Task AnswerHostSecureAsync(byte[] frame)
    {
        var session = HscSession;
        if (session == null)
        {
            return Task.CompletedTask;
        }

        var key = new HostSecureKey(HostSecureKeyEnum.DKEY, new HostSecureDKeyGenerator(session.MasterKey).Generate(SerialNumber, session.Date));
        var (command, data) = _hscSerializer.DeserializeCommand(frame, key.Key);
        IHostSecureCommandResponse response = (HostSecureCommandType)command switch
        {
            _ when data == null => new RejectCommandResponse(command),
            HostSecureCommandType.GETSESSIONID => new SessionIdentifierCommandResponse(session.SessionId),
            HostSecureCommandType.SWITCHUNSECURE when data.SequenceEqual(session.SessionId) || data.SequenceEqual(HostSecureHelper.EmergencySid) => new OkCommandResponse(command),
            _ => new RejectCommandResponse(command),
        };
        if (response is OkCommandResponse)
        {
            HscSession = null;
        }

        return _stack.TransparentClassicAccessService.SendAsync(_hscSerializer.Serialize(response, key, new SaltGenerator()), _stopped.Token);
    }

    private Task AnswerKeyChangeAsync(byte[] record)
    {
        var isRecord = record.Length == 18;
        if (isRecord)
        {
            var key = record.Take(16).ToArray();
            _keys.CustomKey = key.Any(b => b != 0) ? key : null;
        }

        return _stack.KeyManagementService.SendAsync(new[] { (byte)(isRecord ? 0 : 1) }, _stopped.Token);
    }

    /// <summary>
    /// The device uses its fixed key, derived from its MAC address and serial number, while it has no custom key.
    /// </summary>
    private sealed class DeviceKeyProvider : IDeviceKeyProvider
    {
        public byte[] CustomKey { get; set; }

        public DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint) => CustomKey == null ? DeviceKeyKind.FixedKey : DeviceKeyKind.CustomKey;

        public string GetDisplayKey(IPEndPoint endPoint) => null;

        public byte[] GetDeviceCommunicationKey(IPEndPoint endPoint) => CustomKey?.ToArray();
    }
}
