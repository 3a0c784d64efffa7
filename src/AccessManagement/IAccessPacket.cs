namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
/// <summary>
/// This interface defines a packet that is used by AccessManagementClient.
/// </summary>
public interface IAccessPacket
    {
        /// <summary>
        /// Type of the packet.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Data of the packet.
        /// </summary>
        string Data { get; }
    }
}
