/*
 * Decorates another transport layer: it logs connecting and disposal through IAmcLogger and
 * forwards every other call unchanged. It keeps a subscription to the inner packet stream for its
 * whole lifetime. It owns both the inner layer and the logger and disposes them. After Dispose,
 * ConnectAsync and SendAsync throw ObjectDisposedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reactive.Linq;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
/// (U)DP Layer Logging implementation.
[ExcludeFromCodeCoverage]
internal sealed class UdpTransportLayerLoggerAdapter : ITransportLayer
{
    private readonly ITransportLayer _transportLayer;
    private readonly IAmcLogger _amcLogger;
    private readonly EndPoint _endPoint;
    private readonly IDisposable _subscription;
    private bool _disposed;
    public UdpTransportLayerLoggerAdapter(ITransportLayer transportLayer, IAmcLogger amcLogger, EndPoint endPoint)
    {
        _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof(transportLayer));
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        // The subscription starts in the constructor, before ConnectAsync, and lasts until
        // Dispose.
        _subscription = _transportLayer.WhenPacketReceived.Subscribe(OnPacketReceived);
        _disposed = false;
    }
    public IPAddress HostIpAddress => _transportLayer.HostIpAddress;
    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        ThrowIfObjectIsDisposed();
        _amcLogger.LogInformation(_endPoint, Direction.None, "Connecting...");
        return _transportLayer.ConnectAsync(cancellationToken);
    }
    public Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
    {
        ThrowIfObjectIsDisposed();
        return _transportLayer.SendAsync(datagram, cancellationToken);
    }
    public IObservable<IReceivedResult> WhenPacketReceived => _transportLayer.WhenPacketReceived;
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Logs first, while the logger is not yet disposed; the subscription is released last.
        _amcLogger.LogInformation(_endPoint, Direction.None, "Disposing UDP layer.");
        _transportLayer?.Dispose();
        _amcLogger?.Dispose();
        _subscription?.Dispose();
        _disposed = true;
    }
    private void OnPacketReceived(IReceivedResult result)
    {
    }
    private void ThrowIfObjectIsDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
