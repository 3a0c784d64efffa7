/*
 * Answers inventory queries on the secure channel while it lives.
 */
namespace Ixdalin.Net.Amc.Communications.ServiceInventory.Services;

internal interface ISecureInventoryService : IDisposable
{
}
