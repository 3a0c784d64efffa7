/*
 * Answers upgrade probes that arrive on a UDP server, but only when smartSec was set at
 * construction. A datagram whose ASCII text contains both "@A os" and "UPGRADE?" gets the UTF-8
 * reply "UPGRADE!" sent back to its sender. Any other datagram gets no answer. With smartSec
 * false, the subscription still exists, but every packet is ignored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

namespace Ixdalin.Net.Amc.Communications.SdebCompatibilityStub.Services;

internal sealed class SdebCompatibilityService : ISdebCompatibilityService
{
	private readonly IUdpServerTransportLayerAdapter _udpServer;
	private readonly IDisposable _subscription;
	/// <summary>
	/// Fixed at construction and read on every packet; it decides whether probes are answered at
	/// all.
	/// </summary>
	private readonly bool _smartSec;

	public SdebCompatibilityService(IUdpServerTransportLayerAdapter udpServer, bool smartSec)
	{
		_udpServer = udpServer ?? throw new ArgumentNullException(nameof(udpServer));
		_smartSec = smartSec;

		_subscription = _udpServer.WhenPacketReceived.Subscribe(HandleRequest);
	}

	public void Dispose()
	{
		_subscription.Dispose();
	}

	private void HandleRequest(UdpReceiveResult udpReceiveResult)
	{
		if (_smartSec)
		{
			// HandleRequest is synchronous, so the async handler carries on without being awaited.
			HandleRequestAsync(udpReceiveResult).WaitAsync(CancellationToken.None);
		}

		// STD Telnet indy-sdeb does not respond to indy/sdeb-smartsec probes.
	}

	/// <summary>
	/// Handles compatibility probe request. If the request is a probe to upgrade AmcIPconfig from indy/sdeb to indy/sdeb-smartsec marker,
	/// it is answered and the communication partner may proceed with DTLS handshake. Otherwise no further function is provided by this class.
	/// </summary>
	/// <param name="udpReceiveResult">UDP packet from client.</param>
	/// <param name="cancellationToken">Cancellation token to cancel the asynchronous operation.</param>
	/// <returns>Task.</returns>
	private async Task HandleRequestAsync(UdpReceiveResult udpReceiveResult, CancellationToken cancellationToken = default)
	{
		if (IsCompatibilityProbeRequest(udpReceiveResult.Buffer))
		{
			var response = Encoding.UTF8.GetBytes("UPGRADE!");
			await SendToAsync(response, udpReceiveResult.RemoteEndPoint, cancellationToken);
		}
	}

	private Task SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken = default)
	{
		if (buffer == null)
		{
			throw new ArgumentNullException(nameof(buffer));
		}

		if (targetAddress == null)
		{
			throw new ArgumentNullException(nameof(targetAddress));
		}

		// An empty buffer is refused; the only caller passes the eight-byte reply.
		if (buffer.Length == 0)
		{
			throw new ArgumentException("Value cannot be an empty collection.", nameof(buffer));
		}

		return _udpServer.SendToAsync(buffer, targetAddress, cancellationToken);
	}

	private static bool IsCompatibilityProbeRequest(byte[] buffer)
	{
		// Encoding.ASCII turns every byte above 127 into '?', so "UPGRADE" followed by any such
		// byte also counts. Both markers may appear anywhere and in either order.
		var request = Encoding.ASCII.GetString(buffer);

		return request.Contains("@A os") && request.Contains("UPGRADE?");
	}
}
