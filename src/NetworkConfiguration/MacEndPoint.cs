namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <summary>
/// Class for the Mac end point.
/// </summary>
public sealed class MacEndPoint : EndPoint
{
    /// <summary>
    /// Constructor of <see cref="MacEndPoint"/>.
    /// </summary>
    /// <param name="macAddress">Mac address of the <see cref="MacEndPoint"/> device.</param>
    public MacEndPoint(PhysicalAddress macAddress)
        : this(macAddress, System.Net.Sockets.AddressFamily.Unspecified)
    {
    }

    /// <summary>
    /// Constructor of <see cref="MacEndPoint"/>.
    /// </summary>
    /// <param name="macAddress">Mac address of the <see cref="MacEndPoint"/> device.</param>
    /// <param name="addressFamily">Address family for the <see cref="MacEndPoint"/>.</param>
    public MacEndPoint(
        PhysicalAddress macAddress,
        System.Net.Sockets.AddressFamily addressFamily)
    {
        MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));

        if (addressFamily != System.Net.Sockets.AddressFamily.Unspecified)
        {
            throw new ArgumentException(
                "Invalid address family.",
                nameof(addressFamily));
        }

        AddressFamily = addressFamily;
    }

    /// <summary>
    /// Device Mac address.
    /// </summary>
    public PhysicalAddress MacAddress { get; }

    /// <summary>
    /// Sets Address family. It should be System.Net.Sockets.AddressFamily.Unspecified.
    /// </summary>
    public override System.Net.Sockets.AddressFamily AddressFamily { get; }

    /// <summary>
    /// Overrides the base <see cref="EndPoint.Equals(object?)"/>.
    /// </summary>
    /// <param name="comparand">
    /// The <see cref="object"/> to compare.
    /// </param>
    /// <returns>
    /// True if the values are equal, otherwise False.
    /// </returns>
    public override bool Equals(object? comparand)
    {
        if (comparand is not MacEndPoint other)
        {
            return false;
        }

        return Equals(AddressFamily, other.AddressFamily)
            && Equals(MacAddress, other.MacAddress);
    }

    /// <summary>
    /// Overrides the base <see cref="EndPoint.GetHashCode"/>.
    /// </summary>
    /// <returns>
    /// Hashcode of the <see cref="StringComparer.OrdinalIgnoreCase"/> string. <seealso cref="EndPoint.ToString"/>.
    /// </returns>
    public override int GetHashCode()
    {
        return StringComparer.OrdinalIgnoreCase.GetHashCode(this.ToString());
    }

    /// <summary>
    /// Overrides the base <see cref="EndPoint.ToString"/>.
    /// </summary>
    /// <returns>
    /// Mac End Point in a format.
    /// </returns>
    public override string ToString()
    {
        return $"{AddressFamily}/{MacAddress ?? null}";
    }
}
