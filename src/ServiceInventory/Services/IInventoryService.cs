/*
 * Answers plain inventory queries on the device's UDP socket while it lives.
 */
namespace Ixdalin.Net.Amc.Communications.ServiceInventory.Services;

internal interface IInventoryService : IDisposable
{
}
