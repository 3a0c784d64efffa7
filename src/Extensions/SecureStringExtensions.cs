/*
 * Reads a SecureString back as plain text, for the legacy password that the "@cfg@" discovery
 * packet carries; no password (null) reads as null.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Net;
using System.Security;

internal static class SecureStringExtensions
{
    public static string GetKey(this SecureString secureString)
    {
        return secureString == null ? null : new NetworkCredential(string.Empty, secureString).Password;
    }
}
