using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
using Interlocked = System.Threading.Interlocked;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a layer for AMC devices communication with discovery packets.
    /// Implements the <see cref="IAmcDiscoveryLayer" />
    /// </summary>
    /// <seealso cref="IAmcDiscoveryLayer" />
    internal sealed class AmcDiscoveryLayer : IAmcDiscoveryLayer
    {
        /// <summary>
        /// The maximum discovery packet size.
        /// </summary>
        private const int _maxPacketSize = 1000;

        /// <summary>
        /// The valid discovery packet size, variant 1.
        /// </summary>
        private const int _validDiscoveryPacketSize1 = 80;

        /// <summary>
        /// The valid discovery packet size, variant 2.
        /// </summary>
        private const int _validDiscoveryPacketSize2 = 96;

        /// <summary>
        /// The empty socket list used after the layer has been disposed.
        /// </summary>
        private static readonly List<IAmcSocket> _noSockets = new List<IAmcSocket>();

        /// <summary>
        /// How long the receive loop waits before it looks for data again, so it does not spin.
        /// </summary>
        private static readonly TimeSpan _idlePollInterval = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// The subnet getter implementation.
        /// </summary>
        private readonly ISubnetGetter _subnetGetter;

        /// <summary>
        /// The AMC socket factory implementation.
        /// </summary>
        private readonly IAmcSocketFactory _amcSocketFactory;

        /// <summary>
        /// The AMC discovery packet serializer implementation.
        /// </summary>
        private readonly IAmcDiscoveryPacketSerializer _discoveryPacketSerializer;

        /// <summary>
        /// Subject for IP packets that has been discovered.
        /// </summary>
        private readonly Subject<DiscoveryResult> _whenPacketDiscovered;

        /// <summary>
        /// Source for cancellation tokens to cancel the receiver background thread.
        /// </summary>
        private readonly CancellationTokenSource _receiveCancellationTokenSource;

        /// <summary>
        /// Endpoint for communication with directly connected AMC hardware devices
        /// </summary>
        private readonly EndPoint _remoteAmcEndpoint;

        /// <summary>
        /// Defines the list of sub networks containing the source and target addresses.
        /// </summary>
        private List<SubNetwork> _subNetworks;

        /// <summary>
        /// Defines the list of AMC sockets.
        /// Sockets for each subnetwork.
        /// </summary>
        private List<IAmcSocket> _amcSockets;

        /// <summary>
        /// List of subnetworks for corresponding socket. It has same count as _amcSockets.
        /// </summary>
        private Dictionary<SubNetwork, IAmcSocket> _socketForSubnet;

        /// <summary>
        /// Defines if the object has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Gets a value indicating whether [data is available for reading].
        /// </summary>
        /// <value><c>true</c> if [data is available for reading]; otherwise, <c>false</c>.</value>
        private bool HasDataAvailable => _amcSockets?.Any(s => s.Available > 0) ?? false;

        /// <summary>
        /// Initializes a new instance of the <see cref="AmcDiscoveryLayer"/> class.
        /// </summary>
        /// <param name="subnetGetter">The subnet getter implementation.</param>
        /// <param name="amcSocketFactory">The AMC socket factory implementation.</param>
        /// <param name="discoveryPacketSerializer">The AMC discovery packet serializer implementation.</param>
        /// <param name="startReceiverBackground">If set to <c>true</c> the receive message is started in the background
        /// doing an active port listening after the object is constructed.</param>
        /// <param name="remoteAmcEndpoint">Endpoint for AMC remote discovery</param>
        /// <exception cref="System.ArgumentNullException">subnetGetter
        /// or
        /// amcSocketFactory
        /// or
        /// discoveryPacketSerializer</exception>
        public AmcDiscoveryLayer(
            ISubnetGetter subnetGetter,
            IAmcSocketFactory amcSocketFactory,
            IAmcDiscoveryPacketSerializer discoveryPacketSerializer,
            bool startReceiverBackground = true,
            EndPoint remoteAmcEndpoint = null)
        {
            _subnetGetter = subnetGetter ?? throw new ArgumentNullException(nameof(subnetGetter));
            _amcSocketFactory = amcSocketFactory ?? throw new ArgumentNullException(nameof(amcSocketFactory));
            _discoveryPacketSerializer = discoveryPacketSerializer ?? throw new ArgumentNullException(nameof(discoveryPacketSerializer));
            _subNetworks = new List<SubNetwork>();
            _amcSockets = new List<IAmcSocket>();
            _socketForSubnet = new Dictionary<SubNetwork, IAmcSocket>();
            _whenPacketDiscovered = new Subject<DiscoveryResult>();
            _receiveCancellationTokenSource = new CancellationTokenSource();
            _remoteAmcEndpoint = remoteAmcEndpoint;
            _disposed = false;

            InitializeAmcSockets();

            if (startReceiverBackground)
                StartReceiverBackground();
        }

        /// <summary>
        /// Send the specified operation packet.
        /// </summary>
        /// <param name="packet">The packet to send to the target AMC device.</param>
        /// <param name="cancellationToken">The cancellation token object.</param>
        /// <returns>Returns a task implementing the packet sending process.</returns>
        /// <exception cref="System.ArgumentNullException">packet</exception>
        public async Task SendAsync(DiscoveryPacket packet, CancellationToken cancellationToken)
        {
            var subNetworks = _subNetworks;
            var socketForSubnet = _socketForSubnet;
            var amcSockets = _amcSockets;

            ThrowIfObjectIsDisposed();

            if (packet == null)
                throw new ArgumentNullException(nameof(packet));

            var data = _discoveryPacketSerializer.Serialize(packet);

            // Если используем локальную подсеть
            if (_remoteAmcEndpoint == null)
            {
                foreach (var subnet in subNetworks)
                {
                    var socket = socketForSubnet[subnet];
                    foreach (var target in subnet.TargetAddresses)
                    {
                        await socket.SendToAsync(data, target, cancellationToken).ConfigureAwait(false);
                    }
                }
                return;
            }

            await amcSockets.First().SendToAsync(data, _remoteAmcEndpoint, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// An observable sequence for all incoming discovery packets.
        /// </summary>
        public IObservable<DiscoveryResult> WhenPacketReceived => _whenPacketDiscovered.AsObservable();

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _receiveCancellationTokenSource?.Cancel();
            _receiveCancellationTokenSource?.Dispose();
            _subNetworks = null;
            _socketForSubnet = null;

            // the empty list replaces the current sockets
            var closingSockets = _noSockets;

            // replace current with the empty list to unset the current owner
            closingSockets = Interlocked.Exchange(ref _amcSockets, closingSockets);

            // exchanged list might already be owned by other thread
            if (closingSockets != null)
            {
                // none of the previous owners can use, this is to close the sockets
                foreach (var socket in closingSockets)
                    socket?.Dispose();
            }

            _whenPacketDiscovered?.Dispose();
            _disposed = true;
        }

        private void InitializeAmcSockets()
        {
            if (_remoteAmcEndpoint == null)
            {
                _subNetworks = _subnetGetter.GetAllSubNetworks().ToList();

                foreach (var network in _subNetworks)
                {
                    var newSocket = _amcSocketFactory.Create(ProtocolType.IP);
                    newSocket.Bind(network.SourceAddress);
                    newSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    _amcSockets.Add(newSocket);
                    _socketForSubnet.Add(network, newSocket);
                }
            }
            else
            {
                var newSocket = _amcSocketFactory.Create(ProtocolType.IP);
                var localSourceEndpoint = new IPEndPoint(IPAddress.Any, 0);
                newSocket.Bind(localSourceEndpoint);
                _amcSockets.Add(newSocket);
            }
        }

        /// <summary>
        /// Starts the receiver background thread.
        /// </summary>
        private void StartReceiverBackground()
        {
            try
            {
                ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
            }
            catch
            {
                // Background method fails silently
                // nothing to do if stopping.
            }
        }

        /// <summary>
        /// Discovery packets receiver background task.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token object.</param>
        /// <returns></returns>
        private Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                try
                {
                    EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 10001);

                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (!HasDataAvailable)
                        {
                            await Task.Delay(_idlePollInterval, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        var buffer = new byte[_maxPacketSize];
                        foreach (var socket in _amcSockets)
                        {
                            if (socket.Available <= 0)
                            {
                                continue;
                            }

                            var receiveResult = await socket.ReceiveFromAsync(buffer, remoteEndPoint, cancellationToken).ConfigureAwait(false);
                            var receivedBytes = receiveResult.ReceivedBytes;
                            var address = (IPEndPoint)receiveResult.RemoteEndPoint;

                            if (receivedBytes <= 0)
                            {
                                continue;
                            }

                            if (receivedBytes != _validDiscoveryPacketSize1 && receivedBytes != _validDiscoveryPacketSize2)
                            {
                                continue;
                            }

                            DiscoveryPacket discoveryPacket;
                            try
                            {
                                discoveryPacket = _discoveryPacketSerializer.Deserialize(
                                    buffer.Take(receivedBytes).ToArray(), 0, receivedBytes);
                            }
                            catch (InvalidDataException)
                            {
                                // A packet that is no discovery reply is skipped, as one of another size is.
                                continue;
                            }

                            var result = new DiscoveryResult(address, discoveryPacket);
                            _whenPacketDiscovered.SafeOnNext(result);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _whenPacketDiscovered.SafeOnCompleted();
                }
                catch (ObjectDisposedException)
                {
                    _whenPacketDiscovered.SafeOnCompleted();
                }
                catch (Exception ex)
                {
                    _whenPacketDiscovered.SafeOnError(ex);
                }
            });
        }

        /// <summary>
        /// Throws an ObjectDisposedException if the object has been disposed.
        /// </summary>
        private void ThrowIfObjectIsDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
