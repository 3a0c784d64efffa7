using System.Net;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;
using Ixdalin.Net.Amc.Communications.SessionManagement;
using Ixdalin.Net.Amc.Communications.Stubs;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

[Collection("Sessions")]
public class HostSecureTests
{
    /// <summary>
    /// The device's HscSession and the host's MasterKeyProvider both use this key of bytes 1 to 16,
    /// so keys derived on both sides match.
    /// </summary>
    private static readonly byte[] _masterKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Bytes 100 to 115, which the device hands back as its session id.
    /// </summary>
    private static readonly byte[] _sessionId = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task HscSessionCheckReportsTheDevicesSession(bool hasSession)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The device gets an HSC session only in the true case; with null it has none to report.
        using var device = await StandInDevice.StartAsync(false, timeout.Token, hasSession ? new HscSession(_masterKey, "20240131", _sessionId) : null);
        using var capabilities = await new DeviceCapabilityClientFactory().CreateClientSessionAsync(device.EndPoint, timeout.Token);
        using var udpTransportLayer = await UdpSessionManager.GetDefaultInstance().GetOrCreateSessionAsync(device.EndPoint, timeout.Token);
        var hostSecureClient = new HostSecureClient(udpTransportLayer, device.EndPoint, new MasterKeyProvider());

        // This task is not awaited yet, so the capability query and the host-secure query run
        // against the device at the same time.
        var isActive = capabilities.Client.IsHscSessionActiveAsync(timeout.Token);
        var (isHscSessionActive, osUpgradeReply) = await hostSecureClient.IsHscSessionActiveAsync(timeout.Token);

        Assert.Equal(hasSession, await isActive);
        Assert.Equal(hasSession, isHscSessionActive);
        // Without a session the client returns the values of OsUpgradeReply.Unknown instead of the
        // device's serial number and date.
        Assert.Equal(hasSession ? StandInDevice.SerialNumber : OsUpgradeReply.Unknown.SerialNumber, osUpgradeReply.SerialNumber);
        Assert.Equal(hasSession ? "20240131" : OsUpgradeReply.Unknown.Date, osUpgradeReply.Date);
    }

    [Fact]
    public async Task FirmwareUpdateGetsTheSessionIdAndSwitchesTheDeviceToUnsecure()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(false, timeout.Token, new HscSession(_masterKey, "20240131", _sessionId));
        using var udpTransportLayer = await UdpSessionManager.GetDefaultInstance().GetOrCreateSessionAsync(device.EndPoint, timeout.Token);
        var client = new HostSecureClient(udpTransportLayer, device.EndPoint, new MasterKeyProvider());
        var (_, osUpgradeReply) = await client.IsHscSessionActiveAsync(timeout.Token);
        // The DKEY comes from the serial number and date the device just reported, together with
        // the master key.
        var key = new HostSecureKey(HostSecureKeyEnum.DKEY, client.HostSecureDKeyGenerator.Generate(osUpgradeReply.SerialNumber, osUpgradeReply.Date));

        var sessionIdReply = await client.ResendUntilReplyAvailableAsync(
            new GetSessionIdCommand(client.SaltGenerator, key), DefaultTimeIntervals.HscRepeatInterval, client.WhenPacketReceived, timeout.Token);
        Assert.Equal(_sessionId, Assert.IsType<SessionIdentifierCommandResponse>(sessionIdReply).SessionId);

        var switchReply = await client.ResendUntilReplyAvailableAsync(
            new SwitchUnsecureCommand(sessionIdReply.SessionId, client.SaltGenerator, key), DefaultTimeIntervals.HscRepeatInterval,
            client.WhenPacketReceived.Where(response => response.Command == (uint)HostSecureCommandType.SWITCHUNSECURE), timeout.Token);
        Assert.IsType<OkCommandResponse>(switchReply);
        // An accepted switch leaves the device with no HSC session.
        Assert.Null(device.HscSession);
    }

    [Fact]
    public async Task CommandSealedWithAnotherKeyIsRejected()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(false, timeout.Token, new HscSession(_masterKey, "20240131", _sessionId));
        using var udpTransportLayer = await UdpSessionManager.GetDefaultInstance().GetOrCreateSessionAsync(device.EndPoint, timeout.Token);
        var client = new HostSecureClient(udpTransportLayer, device.EndPoint, new MasterKeyProvider());
        // Same master key and serial number, but the date is a day off the device's "20240131", so
        // the derived key differs from the device's key.
        var wrongKey = new HostSecureKey(HostSecureKeyEnum.DKEY, new HostSecureDKeyGenerator(_masterKey).Generate(StandInDevice.SerialNumber, "20240130"));

        var reply = await client.ResendUntilReplyAvailableAsync(
            new GetSessionIdCommand(client.SaltGenerator, wrongKey), DefaultTimeIntervals.HscRepeatInterval, client.WhenPacketReceived, timeout.Token);

        Assert.IsType<RejectCommandResponse>(reply);
        // The rejected command leaves the device's session in place.
        Assert.NotNull(device.HscSession);
    }

    private sealed class MasterKeyProvider : IHostSecureMasterKeyProvider
    {
        public Task<byte[]> GetMasterKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default) => Task.FromResult(_masterKey);
    }
}
