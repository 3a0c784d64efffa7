#pragma warning disable CS1591
#pragma warning disable CA1707
#pragma warning disable SA1600
#pragma warning disable SA1602
#pragma warning disable SA1200
namespace Ixdalin.Net.Amc.Communications {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixdalin.Net.Amc.Communications.AccessManagement;
    using Ixdalin.Net.Amc.Communications.Discovery;
    using Ixdalin.Net.Amc.Communications.KeyManagement.Services;
    using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
    using Ixdalin.Net.Amc.Communications.Layers.Transport;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
    using Ixdalin.Net.Amc.Communications.NetworkConfiguration.Services;
    using Ixdalin.Net.Amc.Communications.SdebCompatibilityStub.Services;
    using Ixdalin.Net.Amc.Communications.ServiceInventory;
    using Ixdalin.Net.Amc.Communications.ServiceInventory.Services;

    /// <summary>
    /// Defines constructor parameters of the Amc class.
    /// </summary>
    public sealed class AmcConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AmcConfiguration"/> class.
        /// </summary>
        /// <param name="bindingAddress">The IP address that is used to send and receive data.</param>
        /// <param name="bindingPort">The port that is used to send and receive data.</param>
        /// <param name="serialNumber">The serial number of the device.</param>
        /// <param name="macAddress">The mac address of the device.</param>
        /// <param name="deviceKeyProvider">The device key provider.</param>
        /// <param name="currentIpEndpoint">The current IP endpoint hold by the client.</param>
        /// <param name="onConnectionEstablished">Callback if the DTLS connection has been successfully established.</param>
        /// <param name="onDtlsConnectionFaulted">Callback if the DTLS connection has not been established.</param>
        /// <param name="onDtlsConnectionClosed">Callback if the DTLS connection has been closed.</param>
        /// <param name="smartSec">Toggle SmartSec support.</param>
        public AmcConfiguration(
            IPAddress bindingAddress,
            int bindingPort,
            string serialNumber,
            PhysicalAddress macAddress,
            IDeviceKeyProvider deviceKeyProvider,
            IPEndPoint currentIpEndpoint,
            Action onConnectionEstablished,
            Action onDtlsConnectionFaulted,
            Action onDtlsConnectionClosed,
            bool smartSec = true)
        {
            // Every reference argument is checked here, so the stack can invoke the three
            // callbacks and read the addresses without null checks; BindingPort is stored without
            // a range check, and SmartSec defaults to true.
            this.BindingAddress = bindingAddress ?? throw new ArgumentNullException(nameof(bindingAddress));
            this.BindingPort = bindingPort;
            this.SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
            this.MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
            this.DeviceKeyProvider = deviceKeyProvider ?? throw new ArgumentNullException(nameof(deviceKeyProvider));
            this.CurrentIpEndpoint = currentIpEndpoint ?? throw new ArgumentNullException(nameof(currentIpEndpoint));
            this.OnConnectionEstablished = onConnectionEstablished ?? throw new ArgumentNullException(nameof(onConnectionEstablished));
            this.OnDtlsConnectionFaulted = onDtlsConnectionFaulted ?? throw new ArgumentNullException(nameof(onDtlsConnectionFaulted));
            this.OnDtlsConnectionClosed = onDtlsConnectionClosed ?? throw new ArgumentNullException(nameof(onDtlsConnectionClosed));
            this.SmartSec = smartSec;
        }

        /// <summary>
        /// Gets the IP address that is used to send and receive data.
        /// </summary>
        public IPAddress BindingAddress { get; }

        /// <summary>
        /// Gets the port that is used to send and receive data.
        /// </summary>
        public int BindingPort { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Gets the mac address of the device.
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the device key provider.
        /// </summary>
        public IDeviceKeyProvider DeviceKeyProvider { get; }

        /// <summary>
        /// Gets the current IP endpoint hold by the client.
        /// </summary>
        public IPEndPoint CurrentIpEndpoint { get; }

        /// <summary>
        /// Gets a value indicating if a secure connection has been established.
        /// </summary>
        public Action OnConnectionEstablished { get; }

        /// <summary>
        /// Gets a value indicating if a secure connection could not be established. If this is the case the device is
        /// possibly in an open state.
        /// </summary>
        public Action OnDtlsConnectionFaulted { get; }

        /// <summary>
        /// Gets a value indicating if a secure connection has been closed.
        /// </summary>
        public Action OnDtlsConnectionClosed { get; }

        /// <summary>
        /// Gets a value indicating if a SmartSec should be supported or not.
        /// </summary>
        public bool SmartSec { get; }
    }

    /// <summary>
    /// Contains meta information about the Amc.
    /// </summary>
    internal sealed class AmcMetadata
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AmcMetadata"/> class.
        /// </summary>
        /// <param name="dcs">The device communication salt of the device.</param>
        public AmcMetadata(DeviceCommunicationSalt dcs)
        {
            // The salt is required; a null argument fails here rather than when key derivation
            // later reads its MAC address and serial number.
            this.Dcs = dcs ?? throw new ArgumentNullException(nameof(dcs));
        }

        /// <summary>
        /// Gets the device communication salt.
        /// </summary>
        // Every instance holds a non-null salt, so callers can read Dcs.MacAddress and
        // Dcs.SerialNumber without a null check.
        public DeviceCommunicationSalt Dcs { get; }
    }

    /// <summary>
    /// Represents a client session, which can be disposed to release resources.
    /// </summary>
    /// <typeparam name="TClient">The type of client object managed.</typeparam>
    internal sealed class ClientSession<TClient> : IClientSession<TClient>, IDisposable
    {
        /// <summary>
        /// One shared empty delegate lets Dispose call the action unconditionally instead of
        /// testing for null.
        /// </summary>
        private static readonly Action _noAction = () => { };

        /// <summary>
        /// Holds either the shared empty delegate or the caller's action, never null, as both
        /// constructors guarantee.
        /// </summary>
        private readonly Action _disposeAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession{TClient}"/> class.
        /// </summary>
        /// <param name="client">The client. This instance takes ownership of the client and will call its <see cref="IDisposable.Dispose"/> method when this instance is disposed.</param>
        public ClientSession(TClient client)
        {
            // With this constructor, disposing the session runs the empty delegate and so leaves
            // the client untouched.
            this.Client = client ?? throw new ArgumentNullException(nameof(client));
            this._disposeAction = _noAction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession{TClient}"/> class.
        /// </summary>
        /// <param name="client">The client. This instance takes ownership of the client, and <paramref name="disposeAction"/> may call its <see cref="IDisposable.Dispose"/> method.</param>
        /// <param name="disposeAction">The action to call when this instance is disposed. May not be <c>null</c>.</param>
        public ClientSession(TClient client, Action disposeAction)
        {
            this.Client = client ?? throw new ArgumentNullException(nameof(client));
            this._disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
        }

        /// <summary>
        /// Gets the client.
        /// </summary>
        // Unlike the one-argument constructor, a null action is rejected rather than replaced
        // by the no-op.
        public TClient Client { get; }

        /// <summary>
        /// Calls the dispose delegate.
        /// </summary>
        public void Dispose()
        {
            // There is no guard against repeated calls, so a second Dispose runs the action again;
            // a supplied action must tolerate that.
            this._disposeAction();
        }
    }

    /// <summary>
    /// Contains wait default time intervals.
    /// </summary>
    internal static class DefaultTimeIntervals
    {
        /// <summary>
        /// Default repeat interval for discovery calls.
        /// </summary>
        public static readonly TimeSpan Repeat = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Default timeout interval for discovery calls.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Default time in milliseconds to wait for interval for discovery calls.
        /// </summary>
        public static readonly double WaitTimeInMs = Repeat.TotalMilliseconds;

        /// <summary>
        /// Default firmware download timeout interval.
        /// </summary>
        public static readonly TimeSpan FirmwareDownloadTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Default discovery packet interval.
        /// </summary>
        public static readonly TimeSpan DiscoveryPacketInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Default discovery timeout.
        /// </summary>
        public static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Default HSC repeat interval.
        /// </summary>
        public static readonly TimeSpan HscRepeatInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The HSC reply wait interval.
        /// </summary>
        public static readonly TimeSpan HscReplyWaitInterval = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Contains a device communication salt. It is based on INTRUSION_DETECTOR_COMMUNICATION_SALT_TYPE from Ixdalin.Subsystems.IntrusionDetector.Common.
    /// The difference is that this class uses the MAC address of the OSDP controller for identification instead of the serial number.
    /// </summary>
    internal class DeviceCommunicationSalt
    {
        /// <summary>
        /// Only lengths 28 and 32 pass validation, which gives a serial number of 14 or 18
        /// characters after the fixed 14-character head.
        /// </summary>
        private const int _dcsMinLength = 28;
        private const int _dcsMaxLength = 32;
        /// <summary>
        /// Characters 1 to 12 hold the MAC address as 12 hex digits, right after the leading 'M'.
        /// </summary>
        private const int _startIndexOfMacAddress = 1;
        private const int _macAddressLength = 12;
        /// <summary>
        /// The serial number runs from index 14 to the end of the string, directly after the 'S'
        /// marker at index 13.
        /// </summary>
        // Start index of Serial number following the fixed string ";SN:"
        private const int _startIndexOfSerialNumber = 14;
        /// Index 13 must hold 'S' (case-insensitive); the serial number starts one past it.
        private const int _serialNumberPrefixStartIndex = 13;
        /// <summary>
        /// Used as the length of the one-character 'S' marker read at index 13, not as the length
        /// of the serial number.
        /// </summary>
        private const int _serialNumberPrefixLength = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceCommunicationSalt"/> class.
        /// </summary>
        /// <param name="dcs">The dcs string containing Index, MAC and SN.</param>
        public DeviceCommunicationSalt(string dcs)
        {
            // An empty string is rejected with the same ArgumentNullException as null, before any
            // format check.
            if (string.IsNullOrEmpty(dcs))
            {
                throw new ArgumentNullException(nameof(dcs));
            }

            // Validation runs before any Substring call, so the fixed indexes below always fall
            // inside a string of length 28 or 32.
            // An empty string also throws ArgumentNullException here, not FormatException.
            if (!IsValidDcs(dcs))
            {
                throw new FormatException("Invalid DCS format.");
            }

            this.Dcs = dcs;
            // PhysicalAddress.Parse throws FormatException if the 12 characters are not hex
            // digits; the format check does not test for that.
            this.MacAddress = PhysicalAddress.Parse(dcs.Substring(_startIndexOfMacAddress, _macAddressLength));
            // For a 28-character salt this yields characters 14 to 27, so the serial number is 14
            // characters long.
            this.SerialNumber = dcs.Substring(_startIndexOfSerialNumber);
        }

        /// <summary>
        /// Gets the DCS as string.
        /// </summary>
        public string Dcs { get; }

        /// <summary>
        /// Gets the MAC address of the OSDP controller.
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the serial number of the OSDP controller.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Validates if the string has a valid format.
        /// </summary>
        /// <param name="dcs">The DCS string.</param>
        /// <returns><c>True</c> if the dcs string has the required length of 28 or 32 and is prefixed with "M". Otherwise <c>false</c>.</returns>
        // The serial number runs to the end of the string, so it is 14 characters for a
        // 28-character DCS and 18 for a 32-character one.
        // PhysicalAddress.Parse throws FormatException if those 12 characters are not hex
        // digits, even after IsValidDcs passed.
        private static bool IsValidDcs(string dcs)
        {
            // Pattern matching binds tighter than &&, so the length test is evaluated whole; the
            // 'M' and 'S' checks ignore case, so lowercase markers also pass.
            return dcs.Length is _dcsMinLength or _dcsMaxLength &&
                   dcs.StartsWith("M", StringComparison.InvariantCultureIgnoreCase) &&
                   dcs.Substring(_serialNumberPrefixStartIndex, _serialNumberPrefixLength).Equals("S", StringComparison.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Device communication stack.
    /// </summary>
    internal sealed class DeviceCommunicationStack : IDeviceCommunicationStack, IDisposable
    {
        /// <summary>
        /// Cancelled and disposed only by Dispose, which stops a DTLS connect still running in the
        /// background.
        /// </summary>
        private readonly CancellationTokenSource _dtlsCancellationTokenSource;
        private readonly AmcConfiguration _configuration;

        /// <summary>
        /// The shared lower layer: the discovery, inventory and compatibility services and, with
        /// SmartSec, the DTLS server all sit on it.
        /// </summary>
        private IUdpServerTransportLayerAdapter _udpServerTransportLayerAdapter;
        private ISdebCompatibilityService _sdebCompatibilityService;
        private ISecureInventoryService _secureInventoryService;
        private IInventoryService _inventoryService;
        /// <summary>
        /// Kept so that the background connect and Destroy can reach the DTLS layer built by
        /// InitializeDtlsServer.
        /// </summary>
        private ITransportLayer _dtlsTransportLayer;
        /// <summary>
        /// Holds the fault continuation, not the connect task itself, so awaiting it does not
        /// surface the connect's exception.
        /// </summary>
        private Task _dtlsTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceCommunicationStack"/> class.
        /// </summary>
        /// <param name="configuration">The Amc configuration.</param>
        public DeviceCommunicationStack(AmcConfiguration configuration)
        {
            // The constructor only stores state; no socket is opened and every service property
            // stays null until InitializeAsync runs.
            this._configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this._dtlsCancellationTokenSource = new CancellationTokenSource();
        }

        /// <inheritdoc/>
        public IAccessControlManagementService AccessControlManagementService { get; private set; }

        /// <inheritdoc/>
        public ITransparentClassicAccessService TransparentClassicAccessService { get; private set; }

        /// <inheritdoc/>
        public IDiscoveryService DiscoveryService { get; private set; }

        /// <inheritdoc/>
        public IKeyManagementService KeyManagementService { get; private set; }

        /// <inheritdoc/>
        public INetworkConfigurationService NetworkConfigurationService { get; private set; }

        /// <summary>
        /// Initializes the device communication stack.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task object represents the asynchronous operation.</returns>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            try
            {
                // UDP must come first, because InitializeDtlsServer reads the UDP layer from the
                // adapter this call creates.
                await this.InitializeUdpServerAsync(cancellationToken).ConfigureAwait(false);

                if (this._configuration.SmartSec)
                {
                    // This replaces the AccessControlManagementService path skipped in the UDP
                    // setup and adds key management and network configuration over DTLS.
                    this.InitializeDtlsServer();

                    // InitializeAsync returns without waiting for the DTLS handshake; its outcome
                    // is reported only through the configuration callbacks.
                    this._dtlsTask = Task.Run(async () =>
                    {
                        // The token comes from the stack's own source rather than the caller's, so
                        // only Dispose can stop this connect.
                        await this.ConnectDtlsServerAsync(this._dtlsCancellationTokenSource.Token).ConfigureAwait(false);
                        // Runs only after ConnectAsync completed without exception; if this
                        // callback throws, the task faults and the fault callback also fires.
                        this._configuration.OnConnectionEstablished();
                    }).ContinueWith(_ => this._configuration.OnDtlsConnectionFaulted(), TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception)
            {
                // Destroy tolerates a partial setup because each field it disposes may still be
                // null, and the rethrow keeps the original exception.
                this.Destroy();
                throw;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Cancelling before Destroy stops a pending DTLS connect before the layers it uses are
            // disposed.
            this._dtlsCancellationTokenSource.Cancel();
            this._dtlsCancellationTokenSource.Dispose();
            this.Destroy();
        }

        /// <summary>
        /// Disposes top down: the services first, then the DTLS layer, and the UDP adapter last
        /// because every other layer was built on it.
        /// </summary>
        private void Destroy()
        {
            this._secureInventoryService?.Dispose();
            this.NetworkConfigurationService?.Dispose();
            this._inventoryService?.Dispose();
            this._sdebCompatibilityService?.Dispose();
            // DatagramTransportLayer wraps the DTLS server, which reads through the Normal
            // multiplex of the UDP layer disposed next.
            this._dtlsTransportLayer?.Dispose();
            this._udpServerTransportLayerAdapter?.Dispose();
        }

        private async Task InitializeUdpServerAsync(CancellationToken cancellationToken)
        {
            // The same socket object is owned by the UDP server layer from here on; nothing else
            // in this method keeps it.
            var factory = new AmcSocketFactory();
            var socket = factory.Create(ProtocolType.Udp);
            var endpointOfTheDevice = new IPEndPoint(
                this._configuration.BindingAddress,
                this._configuration.BindingPort);
            // One provider instance is given to both the transport layer and its adapter, so they
            // share the same target address state.
            var targetAddressProvider = new TargetAddressProvider();

            // The layer listens on the configured binding address and port.
            var udpServerTransportLayer = new UdpServerTransportLayer(endpointOfTheDevice, socket, targetAddressProvider);

            // This call is required to listen for packets.
            await udpServerTransportLayer.ConnectAsync(cancellationToken).ConfigureAwait(false);

            // The adapter is created only after a successful connect, so a failed connect leaves
            // the field null and Destroy skips it.
            this._udpServerTransportLayerAdapter = new UdpServerTransportLayerAdapter(udpServerTransportLayer, targetAddressProvider);

            // The compatibility service is told whether SmartSec is active, so its behaviour
            // follows the same switch as the rest of the stack.
            this._sdebCompatibilityService = new SdebCompatibilityService(this._udpServerTransportLayerAdapter, this._configuration.SmartSec);
            this._inventoryService = new InventoryService(this._udpServerTransportLayerAdapter);
            this.DiscoveryService = new DiscoveryService(this._udpServerTransportLayerAdapter);

            // Without SmartSec, the classic services are the only access path;
            // KeyManagementService and NetworkConfigurationService stay null.
            if (!this._configuration.SmartSec)
            {
                // The classic client talks to the raw UDP server layer, not to the adapter that
                // the other services use.
                var classicAccessClient = new ClassicAccessClient(udpServerTransportLayer, new SdebPacketCreator(), new SdebPacketSerializer());
                this.AccessControlManagementService = new AccessControlManagementService(classicAccessClient);
                this.TransparentClassicAccessService = new TransparentClassicAccessService(this._udpServerTransportLayerAdapter);
            }
        }

        private void InitializeDtlsServer()
        {
            // The PSK identity manager receives the whole configuration, including the serial
            // number, MAC address and key provider.
            var basicTlsPskIdentityManager = new BasicTlsPskIdentityManager(this._configuration);
            // DTLS records travel on the Normal service channel of the UDP layer, while the
            // services below use the Secure channel inside DTLS.
            var datagramTransportAdapter = new DatagramTransportAdapter(
                new MultiplexLayer(ServiceLayer.Normal, this._udpServerTransportLayerAdapter.UdpTransportLayer));
            // The closed callback is handed to the DTLS server, so a connection closing after
            // setup is reported from there.
            var dtlsServer = new DtlsServer(
                basicTlsPskIdentityManager,
                datagramTransportAdapter,
                this._configuration.OnDtlsConnectionClosed);

            this._dtlsTransportLayer = new DatagramTransportLayer(dtlsServer);
            // One Secure multiplex is shared by the access client and the inventory, key and
            // network configuration services over the single DTLS connection.
            var dtlsServiceMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, this._dtlsTransportLayer);
            var secureAccessClient = new SecureAccessClient(
                dtlsServiceMultiplexLayer,
                new AccessManagementPacketCreator(),
                new AccessManagementPacketSerializer());

            this._secureInventoryService = new SecureInventoryService(dtlsServiceMultiplexLayer);
            this.AccessControlManagementService = new AccessControlManagementService(secureAccessClient);
            this.KeyManagementService = new KeyManagementService(dtlsServiceMultiplexLayer);
            this.NetworkConfigurationService = new NetworkConfigurationService(dtlsServiceMultiplexLayer);
        }

        /// <summary>
        /// Kept separate so the background task calls ConnectAsync only on the DTLS layer stored by
        /// InitializeDtlsServer, which must have run first.
        /// </summary>
        private Task ConnectDtlsServerAsync(CancellationToken cancellationToken)
        {
            return this._dtlsTransportLayer.ConnectAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Factory for device communication stacks.
    /// </summary>
    public static class DeviceCommunicationStackFactory
    {
        /// <summary>
        /// Creates a device communication stack.
        /// </summary>
        /// <param name="configuration">The stack configuration.</param>
        /// <returns>The created device communication stack.</returns>
        public static IDeviceCommunicationStack Create(AmcConfiguration configuration)
        {
            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Only constructs the stack; InitializeAsync must still run before any service
            // property is set.
            return new DeviceCommunicationStack(configuration);
        }
    }

    /// <summary>
    /// The key handling adapter.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class KeyHandlingAdapter : IKeyHandlingAdapter
    {
        /// <inheritdoc/>
        public byte[] GetPskByFixedKey(DeviceCommunicationSalt dcs)
        {
            if (dcs is null)
            {
                throw new ArgumentNullException(nameof(dcs));
            }

            // The pre-shared key depends only on the MAC address and serial number parsed from the
            // salt.
            return Ixdalin.Security.SmartSec.KeyHandling.FixedKey.DeriveKey(dcs.MacAddress, dcs.SerialNumber);
        }

        /// <inheritdoc/>
        public byte[] GetDck(byte[] masterKey, DeviceCommunicationSalt dcs)
        {
            if (masterKey?.Length == 0)
            {
                // A null master key is passed through to the derivation; only an empty, non-null array
                // is rejected.
                throw new ArgumentNullException(nameof(masterKey));
            }

            if (dcs is null)
            {
                throw new ArgumentNullException(nameof(dcs));
            }

            // The device communication key combines the master key with the same MAC address and
            // serial number as the fixed-key path.
            return Ixdalin.Security.SmartSec.KeyHandling.DeviceCommunicationKey.Derive(masterKey, dcs.MacAddress, dcs.SerialNumber);
        }
    }

    /// <summary>
    /// Represents an OS Telegram reply.
    /// </summary>
    internal sealed class OsTelegramReply
    {
        /// <summary>
        /// Checked after trailing whitespace is trimmed, so padding cannot make a short reply pass.
        /// </summary>
        private const int _minReplyLength = 30;
        /// <summary>
        /// The flag is a single character at index 50, so a reply must be at least 51 characters
        /// long to carry it.
        /// </summary>
        private const int _uFlagIndex = 50;

        /// <summary>
        /// Initializes a new instance of the <see cref="OsTelegramReply"/> class.
        /// </summary>
        /// <param name="type">The reply type.</param>
        /// <param name="data">The response data.</param>
        internal OsTelegramReply(string type, string data)
        {
            this.Type = type ?? throw new ArgumentNullException(nameof(type));

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Trailing whitespace is dropped before both length checks, so a 40-character reply
            // padded to 60 counts as 40 and has no U flag.
            data = data.TrimEnd();

            if (data.Length < _minReplyLength)
            {
                throw new ArgumentException("Invalid reply format.", nameof(data));
            }

            // With exactly 50 characters, index 50 does not exist, so the flag is false without a
            // lookup.
            if (data.Length > _uFlagIndex)
            {
                // The count of 1 limits the search to index 50; the comparison is ordinal, so a
                // lowercase 'u' there does not set the flag.
                var startIndex = data.IndexOf("U", _uFlagIndex, 1, StringComparison.Ordinal);
                this.HasUFlag = startIndex != -1;
            }
            else
            {
                this.HasUFlag = false;
            }
        }

        /// <summary>
        /// Gets the reply type.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Gets a value indicating whether the reply has the U flag set.
        /// </summary>
        public bool HasUFlag { get; }
    }
}

namespace Ixdalin.Net.Amc.Communications.SessionManagement {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixdalin.Net.Amc.Communications.Extensions;
    using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
    using Ixdalin.Net.Amc.Communications.Layers.Transport;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
    using Ixdalin.Net.Amc.Communications.ServiceInventory;
    using Nito.AsyncEx;

    /// <summary>
    /// Provides <see cref="IDtlsTransportLayer"/> instances for <see cref="EndPoint"/> instances and reuses existing connections.
    /// </summary>
    internal sealed class DtlsSessionManager : ISessionManager<IDtlsTransportLayer>
    {
        /// <summary>
        /// Lazy makes creation thread-safe and ensures that every GetInstance call returns the same
        /// manager.
        /// </summary>
        private static readonly Lazy<DtlsSessionManager> _lazyDtlsSessionManager =
            new Lazy<DtlsSessionManager>(() => new DtlsSessionManager());

        /// <summary>
        /// These dependencies are static and set by GetInstance, so each call replaces them for the
        /// one shared instance and affects sessions created afterwards.
        /// </summary>
        private static ITransportLayerExtensionsWrapper _transportLayerExtensionsWrapper;
        /// The service inventory client factory is used with different multiplexers, including support testing.
        private static IServiceInventoryClientFactory _serviceInventoryClientFactory;
        /// The UDP session manager.
        private static ISessionManager<IUdpTransportLayer> _udpSessionManager;
        /// The DTLS transport layer factory.
        private static IDtlsTransportLayerFactory _dtlsTransportLayerFactory;

        /// <summary>
        /// One AsyncLock per endpoint serializes creation, reuse and cleanup for that endpoint;
        /// entries are added and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<EndPoint, AsyncLock> _locks = new ConcurrentDictionary<EndPoint, AsyncLock>();
        /// <summary>
        /// ReferenceCount is read and changed only while the matching endpoint lock is held, which
        /// keeps the plain integer consistent.
        /// </summary>
        private readonly ConcurrentDictionary<EndPoint, CachedSession> _sessions = new ConcurrentDictionary<EndPoint, CachedSession>();

        private DtlsSessionManager()
        {
        }

        /// <summary>
        /// Gets an instance of the <see cref="DtlsSessionManager"/> class.
        /// </summary>
        /// <param name="transportLayerExtensionsWrapper">A wrapper for the transport layer extensions.</param>
        /// <param name="serviceInventoryClientFactory">The service inventory client factory.</param>
        /// <param name="udpSessionManager">The UDP session manager.</param>
        /// <param name="dtlsTransportLayerFactory">The DTLS transport layer factory.</param>
        /// <returns>The <see cref="DtlsSessionManager"/> instance.</returns>
        public static ISessionManager<IDtlsTransportLayer> GetInstance(
            ITransportLayerExtensionsWrapper transportLayerExtensionsWrapper,
            /// Creates a new instance of the <see cref="IDtlsTransportLayer"/>.
            IServiceInventoryClientFactory serviceInventoryClientFactory,
            ISessionManager<IUdpTransportLayer> udpSessionManager,
            IDtlsTransportLayerFactory dtlsTransportLayerFactory)
        {
            // All four dependencies are replaced before the instance is returned, even when it
            // already exists.
            _transportLayerExtensionsWrapper = transportLayerExtensionsWrapper ?? throw new ArgumentNullException(nameof(transportLayerExtensionsWrapper));
            _serviceInventoryClientFactory = serviceInventoryClientFactory ?? throw new ArgumentNullException(nameof(serviceInventoryClientFactory));
            _udpSessionManager = udpSessionManager ?? throw new ArgumentNullException(nameof(udpSessionManager));
            _dtlsTransportLayerFactory = dtlsTransportLayerFactory ?? throw new ArgumentNullException(nameof(dtlsTransportLayerFactory));

            return _lazyDtlsSessionManager.Value;
        }

        /// <inheritdoc/>
        public async Task<IDtlsTransportLayer> GetOrCreateSessionAsync(EndPoint endPoint, CancellationToken cancellationToken)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // The lock spans the whole lookup, handshake and insert, so two concurrent callers for
            // one endpoint end up with a single DTLS connection.
            using (await this._locks.GetOrAdd(endPoint, _ => new AsyncLock()).LockAsync(cancellationToken).ConfigureAwait(false))
            {
                if (this._sessions.TryGetValue(endPoint, out var session))
                {
                    // Example: a second caller raises the count from 1 to 2; both wrappers then
                    // share one layer, and only the last dispose tears it down.
                    session.ReferenceCount++;
                    // Each caller gets its own wrapper, so one caller disposing twice still
                    // releases only its own reference.
                    return new LayerWrapper(
                        session.TransportLayer,
                        () => this.CleanupSession(endPoint, session));
                }

                // Both layers start null so the catch can dispose exactly what was created before
                // a failure.
                // Each caller gets its own wrapper; disposing it lowers the shared count
                // instead of closing the layer.
                IUdpTransportLayer udpTransportLayer = null;
                IDtlsTransportLayer dtlsTransportLayer = null;
                try
                {
                    // The UDP layer is taken from the UDP session manager, and the cached session
                    // later disposes it together with the DTLS layer.
                    // This takes a reference on the shared UDP session; it is returned through
                    // LowerLayer.Dispose in CleanupSession or in the catch below.
                    udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(false);
                    // Two separate checks, SmartSec support and then the advertised DTLS service,
                    // must both pass before any handshake is tried.
                    if (!await _transportLayerExtensionsWrapper.IsSmartSecSupportedAsync(udpTransportLayer, cancellationToken).ConfigureAwait(false))
                    {
                        throw new NotSupportedException("The target AMC is not DTLS capable.");
                    }

                    // The DTLS handshake runs over the Normal channel of the UDP layer, the same
                    // channel used for the inventory query.
                    // Capability and inventory checks run over plain UDP before any DTLS handshake
                    // is attempted.
                    var normalMultiplexLayer = new MultiplexLayer(ServiceLayer.Normal, udpTransportLayer);
                    var serviceInventoryClient = _serviceInventoryClientFactory.Create(normalMultiplexLayer);
                    if (!await serviceInventoryClient
                             .IsServiceSupportedAsync(ServiceIdentifier.Dtls, cancellationToken)
                             .ConfigureAwait(false))
                    {
                        throw new NotSupportedException("The target AMC does not support DTLS communication.");
                    }

                    dtlsTransportLayer = _dtlsTransportLayerFactory.Create(endPoint, normalMultiplexLayer);
                    // The session is cached only after a successful connect, so a failed handshake
                    // leaves the cache without an entry for this endpoint.
                    await dtlsTransportLayer.ConnectAsync(cancellationToken).ConfigureAwait(false);

                    // A new session starts with a count of 1, for the wrapper returned below.
                    var newSession = new CachedSession(dtlsTransportLayer, udpTransportLayer);
                    if (!this._sessions.TryAdd(endPoint, newSession))
                    {
                        // Adding can only fail if an entry appeared outside this lock, since the
                        // lookup above ran under the same lock.
                        throw new InvalidOperationException("Failed to add session to session cache.");
                    }

                    return new LayerWrapper(dtlsTransportLayer, () => this.CleanupSession(endPoint, newSession));
                }
                catch
                {
                    // On any failure, including the NotSupportedException checks or cancellation,
                    // both layers created so far are disposed and the exception is rethrown.
                    udpTransportLayer?.Dispose();
                    dtlsTransportLayer?.Dispose();
                    throw;
                }
            }
        }

        /// <inheritdoc/>
        public void ForceNewSession(EndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // This uses the blocking Lock because the method is synchronous; it still excludes
            // concurrent creation or cleanup for the endpoint.
            using (this._locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                // The session is only removed from the cache, not disposed: wrappers already
                // handed out keep working, and the next request builds a new connection.
                this._sessions.TryRemove(endPoint, out _);
            }
        }

        // Removing the entry does not dispose it; wrappers still out keep using it and
        // clean it up when their count reaches zero.
        private void CleanupSession(EndPoint endPoint, CachedSession session)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // CleanupSession runs from the wrapper's synchronous Dispose, so it takes the endpoint
            // lock in blocking mode.
            using (this._locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                // The synchronous Lock blocks the calling thread, so CleanupSession must not run while
                // the same endpoint's lock is held.
                session.ReferenceCount--;

                // Example: count 2 drops to 1 and nothing happens; the next dispose drops it to 0
                // and the layers are released.
                if (session.ReferenceCount == 0)
                {
                    // Removing by key and value deletes the entry only while it still maps to this
                    // session, so a newer session cached after ForceNewSession stays in place.
                    var entry = new KeyValuePair<EndPoint, CachedSession>(endPoint, session);
                    this._sessions.TryRemove(entry);
                    // The DTLS layer is disposed before the UDP layer beneath it.
                    session.TransportLayer.Dispose();
                    session.LowerLayer.Dispose();
                }
            }
        }

        /// <summary>
        /// Provides a wrapper around a <see cref="IDtlsTransportLayer"/> instance that handles disposing the instance.
        /// </summary>
        private sealed class LayerWrapper : IDtlsTransportLayer, ILayerWrapper<IDtlsTransportLayer>
        {
            /// <summary>
            /// The shared layer is forwarded to directly; the wrapper adds nothing but the one-time
            /// release of its reference.
            /// </summary>
            private readonly IDtlsTransportLayer _wrappedLayer;

            /// <summary>
            /// Not readonly, because Dispose swaps it to null so that the release runs only once.
            /// </summary>
            private Action _disposeAction;

            /// <summary>
            /// Initializes a new instance of the <see cref="LayerWrapper"/> class.
            /// </summary>
            /// <param name="wrappedLayer">The transport layer to wrap.</param>
            /// <param name="disposeAction">The action to call when the layer shall be disposed.</param>
            public LayerWrapper(IDtlsTransportLayer wrappedLayer, Action disposeAction)
            {
                this._wrappedLayer = wrappedLayer ?? throw new ArgumentNullException(nameof(wrappedLayer));
                this._disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
            }

            /// <inheritdoc/>
            public IDtlsTransportLayer InnerLayer => this._wrappedLayer;

            /// <inheritdoc/>
            public DtlsKeyType GetUsedKeyType() => this._wrappedLayer.GetUsedKeyType();

            /// <inheritdoc/>
            public IPAddress HostIpAddress => this._wrappedLayer.HostIpAddress;

            /// <inheritdoc/>
            // Exchange with null makes Dispose idempotent and thread-safe: the count is
            // decremented only once per wrapper.
            public Task ConnectAsync(CancellationToken cancellationToken)
            {
                return this._wrappedLayer.ConnectAsync(cancellationToken);
            }

            /// <inheritdoc/>
            public Task SendAsync(byte[] packet, CancellationToken cancellationToken)
            {
                return this._wrappedLayer.SendAsync(packet, cancellationToken);
            }

            /// <inheritdoc/>
            public IObservable<IReceivedResult> WhenPacketReceived => this._wrappedLayer.WhenPacketReceived;

            /// <inheritdoc/>
            public void Dispose()
            {
                // The atomic swap makes Dispose idempotent even under concurrent calls: only the
                // first caller gets the action, and later calls see null and do nothing.
                Interlocked.Exchange(ref this._disposeAction, null)?.Invoke();
            }
        }

        /// <summary>
        /// Provides cached session data.
        /// </summary>
        private sealed class CachedSession
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CachedSession"/> class.
            /// </summary>
            /// <param name="transport">The transport layer.</param>
            /// <param name="lowerLayer">The lower layer.</param>
            public CachedSession(IDtlsTransportLayer transport, IUdpTransportLayer lowerLayer)
            {
                this.TransportLayer = transport ?? throw new ArgumentNullException(nameof(transport));
                this.LowerLayer = lowerLayer ?? throw new ArgumentNullException(nameof(lowerLayer));
                // The count starts at 1 because a new session is always created for a caller who
                // receives a wrapper at once.
                this.ReferenceCount = 1;
            }

            /// <summary>
            /// Gets or sets the reference count.
            /// </summary>
            // The creator holds the first reference; each later cache hit adds one.
            public int ReferenceCount { get; set; }

            /// <summary>
            /// Gets the transport layer.
            /// </summary>
            public IDtlsTransportLayer TransportLayer { get; }

            /// <summary>
            /// Gets the lower layer.
            /// </summary>
            public IUdpTransportLayer LowerLayer { get; }
        }
    }

    /// <summary>
    /// Provides an equality comparer for <see cref="EndPoint"/> instances.
    /// </summary>
    /// <remarks>
    /// Compares IP endpoints by address and port.
    /// </remarks>
    internal class EndPointEqualityComparer : EqualityComparer<EndPoint>
    {
        /// <inheritdoc />
        public override bool Equals(EndPoint x, EndPoint y)
        {
            // Null never equals anything, not even another null.
            if (x == null || y == null)
            {
                return false;
            }

            // Only IP endpoints can compare equal, and only by address and port.
            if (x is IPEndPoint ipx && y is IPEndPoint ipy)
            {
                return Equals(ipx.Address, ipy.Address) && Equals(ipx.Port, ipy.Port);
            }

            // Any other endpoint type is never equal, not even to the same instance.
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode(EndPoint obj)
        {
            if (obj is IPEndPoint ip)
            {
                // XOR of the address and port hashes, consistent with Equals, since equal address
                // and port give equal hashes.
                return ip.Address.GetHashCode() ^ ip.Port.GetHashCode();
            }

            return base.GetHashCode();
        }
    }
}
