namespace Ixdalin.Net.Amc.Communications.HostSecure
{
/// <summary>
/// Required for generation of generateHostSecureDkey.
/// used for encode/decode host secure communication.
/// </summary>
internal interface IHostSecureDKeyGenerator
    {
        /// <summary>
        /// Generate generateHostSecure Dkey using serial number and manufacturing date of device.
        /// </summary>
        /// <param name="serialNumber">Serial number of device.</param>
        /// <param name="date">Manufacturing date of device.</param>
        /// <returns>The generated key byte array.</returns>
        byte[] Generate(string serialNumber, string date);
    }
}
