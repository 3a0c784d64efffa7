/*
 * The key a device uses, with its discovery wire code: the fixed (default) key derived from the
 * device, or a custom key set by key management.
 */
namespace Ixdalin.Net.Amc.Communications;

public enum DeviceKeyKind
{
    CustomKey = 2,
    FixedKey = 3,
    DefaultKey = FixedKey,
}
