namespace Ixdalin.Net.Amc.Communications.HostSecure
{
/// <summary>
/// Generation of random bytes
///  required for generation of salt.
/// </summary>
internal interface ISaltGenerator
    {
        /// <summary>
        /// Generate a random byte array.
        /// </summary>
        /// <param name="saltLength">The expected length of the generated salt.</param>
        /// <returns>The generated random bytes.</returns>
        byte[] Generate(int saltLength);
    }
}
