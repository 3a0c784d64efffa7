using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using static Ixdalin.Net.Amc.Communications.Diagnostic.TraceLog;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    internal sealed class AmcDiscoveryLayer : IAmcDiscoveryLayer
    {
        private const int _maxPacketSize = 1000;

        /// <summary>
        /// Valid DiscoveryPacketSize that should be received from the AMC2 controller.
        /// </summary>
        private const int _validDiscoveryPacketSize1 = 80;
        /// <summary>
        /// Valid DiscoveryPacketSize that should be received from the AMC2 controller.
        /// </summary>
        private const int _validDiscoveryPacketSize2 = 96;

        private readonly ISubnetGetter _subnetGetter;
        private readonly IAmcSocketFactory _amcSocketFactory;
        private readonly IAmcDiscoveryPacketSerializer _discoveryPacketSerializer;
        private readonly Subject<DiscoveryResult> _whenPacketDiscovered;
        private readonly CancellationTokenSource _receiveCancellationTokenSource;
        private readonly EndPoint _remoteAmcEndpoint;

        private List<SubNetwork> _subNetworks;
        private List<IAmcSocket> _amcSockets;
        private Dictionary<SubNetwork, IAmcSocket> _subnetForSocket;

        private bool _disposed;

        public AmcDiscoveryLayer(ISubnetGetter subnetGetter, IAmcSocketFactory amcSocketFactory, IAmcDiscoveryPacketSerializer discoveryPacketSerializer, bool startReceiverBackground = true, EndPoint remoteAmcEndpoint = null)
        {
            _subnetGetter = subnetGetter ?? throw new ArgumentNullException(nameof(subnetGetter));
            _amcSocketFactory = amcSocketFactory ?? throw new ArgumentNullException(nameof(amcSocketFactory));
            _discoveryPacketSerializer = discoveryPacketSerializer ?? throw new ArgumentNullException(nameof(discoveryPacketSerializer));

            _subNetworks = new List<SubNetwork>();
            _amcSockets = new List<IAmcSocket>();
            _subnetForSocket = new Dictionary<SubNetwork, IAmcSocket>();
            _whenPacketDiscovered = new Subject<DiscoveryResult>();
            _receiveCancellationTokenSource = new CancellationTokenSource();
            _remoteAmcEndpoint = remoteAmcEndpoint;
            _disposed = false;

            InitializeAmcSockets();

            if (startReceiverBackground)
            {
                StartReceiverBackground();
            }
        }

        public async Task SendAsync(DiscoveryPacket packet, CancellationToken cancellationToken)
        {
            var subNetworksLocal = _subNetworks;
            var subnetForSocketLocal = _subnetForSocket;
            var amcSocketsLocal = _amcSockets;
            ThrowIfObjectIsDisposed();

            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }

            byte[] rawData = _discoveryPacketSerializer.Serialize(packet);

            if (_remoteAmcEndpoint == null)
            {
                foreach (SubNetwork sub in subNetworksLocal)
                {
                    IAmcSocket socket = subnetForSocketLocal[sub];

                    foreach (IPEndPoint target in sub.TargetAddresses)
                    {
                        await socket.SendToAsync(rawData, target, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                await amcSocketsLocal.First().SendToAsync(rawData, _remoteAmcEndpoint, cancellationToken).ConfigureAwait(false);
            }
        }

        public IObservable<DiscoveryResult> WhenPacketReceived => _whenPacketDiscovered.AsObservable();

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _receiveCancellationTokenSource?.Cancel();
            _receiveCancellationTokenSource?.Dispose();

            _subNetworks = null;
            _subnetForSocket = null;

            var tempSockets = Interlocked.Exchange(ref _amcSockets, _noSockets);
            if (tempSockets != null)
            {
                foreach (IAmcSocket socket in tempSockets)
                {
                    socket?.Dispose();
                }
            }

            _whenPacketDiscovered?.Dispose();

            _disposed = true;
        }

        private void InitializeAmcSockets()
        {
            if (_remoteAmcEndpoint == null)
            {
                _subNetworks = _subnetGetter.GetAllSubNetworks().ToList();

                foreach (SubNetwork sub in _subNetworks)
                {
                    IAmcSocket socket = _amcSocketFactory.Create(ProtocolType.IP);
                    socket.Bind(sub.SourceAddress);
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, (int)1);
                    _amcSockets.Add(socket);
                    _subnetForSocket.Add(sub, socket);
                }
            }
            else
            {
                IAmcSocket socket = _amcSocketFactory.Create(ProtocolType.IP);
                IPEndPoint ipEndpoint = new IPEndPoint(IPAddress.Any, 0);
                socket.Bind(ipEndpoint);
                _amcSockets.Add(socket);
            }
        }

        private void StartReceiverBackground()
        {
            try
            {
                _ = ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
            }
            catch
            {
                // nothing to do if stopping.
            }
        }

        private static readonly List<IAmcSocket> _noSockets = new List<IAmcSocket>();

        private Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 10001);
                byte[] buffer = new byte[_maxPacketSize];

                while (true)
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        foreach (IAmcSocket socket in _amcSockets)
                        {
                            if (socket.Available > 0)
                            {
                                var cr = await socket.ReceiveFromAsync(buffer, remoteEndPoint, cancellationToken).ConfigureAwait(false);
                                var receivedBytes = cr.ReceivedBytes;
                                var remote = (IPEndPoint)cr.RemoteEndPoint;
                                if (receivedBytes > 0)
                                {
                                    if (receivedBytes == _validDiscoveryPacketSize1 || receivedBytes == _validDiscoveryPacketSize2)
                                    {
                                        var discoveryPacket = _discoveryPacketSerializer.Deserialize(buffer.Take(receivedBytes).ToArray(), 0, receivedBytes);
                                        var discoveryResult = new DiscoveryResult(remote, discoveryPacket);
                                        _whenPacketDiscovered.SafeOnNext(discoveryResult);
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _whenPacketDiscovered.SafeOnCompleted();
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        _whenPacketDiscovered.SafeOnCompleted();
                        break;
                    }
                    catch (Exception ex)
                    {
                        _whenPacketDiscovered.SafeOnError(ex);
                    }
                }
            });
        }

        private void ThrowIfObjectIsDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }
    }
}
