using System;
using System.Diagnostics.CodeAnalysis;
using Ixdalin.Security.SmartSec.KeyHandling;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// Adapter for Ixdalin.Security.SmartSec.KeyHandling to support testing.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class KeyHandlingAdapter : IKeyHandlingAdapter
    {

        public byte[] GetPskByFixedKey(DeviceCommunicationSalt dcs)
        {
            if (dcs == null)
            {
                throw new ArgumentNullException(nameof(dcs));
            }

            return FixedKey.DeriveKey(dcs.MacAddress, dcs.SerialNumber);
        }

        public byte[] GetDck(byte[] masterKey, DeviceCommunicationSalt dcs)
        {
            // A null master key is passed through to the derivation; only an empty, non-null array
            // is rejected.
            if (masterKey != null && masterKey.Length == 0)
            {
                throw new ArgumentNullException(nameof(masterKey));
            }
            if (dcs == null)
            {
                throw new ArgumentNullException(nameof(dcs));
            }

            return DeviceCommunicationKey.Derive(masterKey, dcs.MacAddress, dcs.SerialNumber);
        }
    }
}
