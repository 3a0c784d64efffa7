namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System;
using System.Text;

/// <summary>
/// This SDEB packet is used by AccessManagementClient.
/// </summary>
internal sealed class SdebPacket : IAccessPacket
{
    /// <summary>
    /// Constructor of <see cref="SdebPacket"/> with default packet options.
    /// </summary>
    /// <param name="gid">Group ID.</param>
    /// <param name="did">Device ID.</param>
    /// <param name="type">Type of the packet.</param>
    public SdebPacket(byte gid, byte did, string type)
        : this(gid, did, type, string.Empty)
    {
    }

    /// <summary>
    /// Constructor of <see cref="SdebPacket"/> with default packet options.
    /// </summary>
    /// <param name="gid">Group ID.</param>
    /// <param name="did">Device ID.</param>
    /// <param name="type">Type of the packet.</param>
    /// <param name="data">Data of the packet.</param>
    public SdebPacket(byte gid, byte did, string type, string data)
        : this(gid, did, type, data, PacketOptions.Default)
    {
    }

    /// <summary>
    /// Constructor of <see cref="SdebPacket"/>.
    /// </summary>
    /// <param name="gid">Group ID.</param>
    /// <param name="did">Device ID.</param>
    /// <param name="options">Flags to be used. See <see cref="PacketOptions"/>.</param>
    /// <param name="type">Type of the packet.</param>
    public SdebPacket(byte gid, byte did, string type, PacketOptions options)
        : this(gid, did, type, string.Empty, options)
    {
    }

    /// <summary>
    /// Constructor of <see cref="SdebPacket"/>.
    /// </summary>
    /// <param name="gid">Group ID.</param>
    /// <param name="did">Device ID.</param>
    /// <param name="type">Type of the packet.</param>
    /// <param name="data">Data of the packet.</param>
    /// <param name="options">Flags to be used. See <see cref="PacketOptions"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="type"/> or <paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="type"/> is not exactly 2 characters long.</exception>
    public SdebPacket(byte gid, byte did, string type, string data, PacketOptions options)
    {
        this.Type = type ?? throw new ArgumentNullException(nameof(type));

        if (type.Length != 2)
        {
            throw new ArgumentException("The type of an SDEB packet must be exactly 2 characters long.", nameof(type));
        }

        this.Data = data ?? throw new ArgumentNullException(nameof(data));

        this.Gid = gid;
        this.Did = did;
        this.Options = options;
    }

    /// <summary>
    /// Group ID of the packet.
    /// </summary>
    public byte Gid { get; }

    /// <summary>
    /// Device ID of the packet.
    /// </summary>
    public byte Did { get; }

    /// <summary>
    /// Flags of the packet.
    /// </summary>
    public PacketOptions Options { get; }

    /// <inheritdoc/>
    public string Type { get; }

    /// <inheritdoc/>
    public string Data { get; }

    /// <inheritdoc/>
    public override string ToString()
    {
        var bytes = new StringBuilder();

        // Setting bit 0x40 turns Gid 0 into '@' (0x40) and Gid 1 into 'A' (0x41). Values at or
        // above 0x40 already have that bit in some cases and are not remapped, so the header byte
        // is unique only for IDs below 0x40.
        bytes.Append((char)(this.Gid | 0x40));
        bytes.Append((char)(this.Did | 0x40));
        // Options are ORed with 0x20, so Default (HasCrc = 0x01) becomes '!' (0x21) and None
        // becomes a space (0x20).
        bytes.Append((char)((byte)this.Options | (byte)0x20));
        // Header layout is Gid, Did, Options, then the 2-character type and the data, for example
        // Gid 0, Did 1, Default, type "AB" gives "@A!AB".
        bytes.Append(this.Type);
        bytes.Append(this.Data);

        return bytes.ToString();
    }

    /// <summary>
    /// SDEB packet options.
    /// </summary>
    [FlagsAttribute]
    public enum PacketOptions
    {
        /// <summary>
        /// None packet options.
        /// </summary>
        None = 0,

        /// <summary>
        /// Last 2 bytes are CRC value.
        /// </summary>
        HasCrc = 0x01,

        /// <summary>
        /// Data is encrypted.
        /// </summary>
        IsEncrypted = 0x02,

        /// <summary>
        /// Default options for not encrypted connection.
        /// </summary>
        Default = HasCrc,

        /// <summary>
        /// HSC Session is active.
        /// </summary>
        HscSessionActive = 0x04
    }
}
}
