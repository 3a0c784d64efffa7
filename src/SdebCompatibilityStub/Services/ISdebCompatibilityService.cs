/*
 * Answers the SDEB SmartSec probe on the device's UDP socket while it lives.
 */
namespace Ixdalin.Net.Amc.Communications.SdebCompatibilityStub.Services;

internal interface ISdebCompatibilityService : IDisposable
{
}
