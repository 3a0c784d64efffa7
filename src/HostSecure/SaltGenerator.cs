/*
 * Random salts from .NET's cryptographic random number generator.
 */
using System.Security.Cryptography;

namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class SaltGenerator : ISaltGenerator
{
    public byte[] Generate(int saltLength)
    {
        return RandomNumberGenerator.GetBytes(saltLength);
    }
}
