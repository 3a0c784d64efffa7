using System.Collections.Generic;
using System.Net;

namespace Ixdalin.Net.Amc.Communications.SessionManagement
{
    /// <summary>
    /// Compares two <see cref="EndPoint"/>.
    /// Required for <see cref="System.Collections.Concurrent.ConcurrentDictionary{TKey,TValue}"/> cache.
    /// </summary>
    internal class EndPointEqualityComparer : EqualityComparer<EndPoint>
    {
        /// <summary>
        /// Only IPEndPoint pairs can compare equal; any other endpoint type, or null, is never
        /// equal, even to itself.
        /// </summary>
        public override bool Equals(EndPoint x, EndPoint y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            // We need to compare a specific AMC
            if (x is IPEndPoint v1 && y is IPEndPoint v2)
            {
                return Equals(v1.Address, v2.Address) && Equals(v1.Port, v2.Port);
            }

            return false;
        }

        public override int GetHashCode(EndPoint obj)
        {
            // Non-IP endpoints fall back to the comparer's own hash, consistent with never being
            // equal.
            return obj is IPEndPoint ipEndPoint ? ipEndPoint.Address.GetHashCode() ^ ipEndPoint.Port.GetHashCode() : base.GetHashCode();
        }
    }
}
