/*
 * Reads a firmware reply packet's first four data characters as the acknowledged page number, and
 * returns -1 when the data is null or shorter than four characters.
 */
using Ixdalin.Net.Amc.Communications.AccessManagement;
using System;
using System.Globalization;

namespace Ixdalin.Net.Amc.Communications.Extensions
{
    internal static class AccessPacketExtensions
    {
        /// <summary>
        /// Extracts acknowledged page number from FirmwareReply Access packet. 
        /// <para>Uses telegramm definition with the lastPosition property always to 4 and ignoring the lastSegmentLength property.</para>
        /// </summary>
        /// <remarks>
        /// See "ReplyFormat" field section of N.AZA.T1016 - AMC Access protocol specification 
        /// with the lastPosition property always to 4 and ignoring the lastSegmentLength property.
        /// </remarks>
        /// <param name="accessPacket">The access packet</param>
        /// <returns>The acknowledged firmware page number.</returns>
        public static int FirmwareAcknowledgedPage(this IAccessPacket accessPacket)
        {
            if (accessPacket == null)
            {
                throw new ArgumentNullException(nameof(accessPacket));
            }

            // -1 is the fallback when no page number can be read.
            int ret = -1;
            // With Data null, the lifted comparison is false, so the -1 fallback is kept without
            // throwing.
            if (accessPacket.Data?.Length >= 4)
            {
                // Only the first four characters count, so "0012..." gives 12; non-numeric
                // characters make int.Parse throw a FormatException instead of returning -1.
                ret = int.Parse(accessPacket.Data.Substring(0, 4), CultureInfo.InvariantCulture);
            }
            return ret;
        }
    }
}
