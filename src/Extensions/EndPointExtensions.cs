/*
 * Checks an endpoint before a client session is built for it: null is refused, and so is an IP
 * endpoint without an address or port. Other endpoints, such as a MacEndPoint, pass.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Net;

internal static class EndPointExtensions
{
    public static void ThrowIfInvalid(this EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        if (endPoint is IPEndPoint ipEndPoint && (Equals(ipEndPoint.Address, IPAddress.None) || ipEndPoint.Port == 0))
        {
            throw new ArgumentException("The given endpoint has no valid address or port.", nameof(endPoint));
        }
    }
}
