using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Nito.AsyncEx;

using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Repositories;
using Org.BouncyCastle.Crypto.Tls;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    // PSK identity. The key is chosen by the identity hint received from the server.
    internal sealed class DtlsPskIdentity : TlsPskIdentity
    {
        /// <summary>
        /// Hint format is three '-'-separated fields, with the key version second and the salt
        /// third, for example "X-INIT-abc" selects the provisioning key with salt "abc".
        /// </summary>
        private const string _initDckv = "INIT";
        private const string _pskFixIdentityString = "DCK-FIX";
        private const string _pskOobIdentityString = "DCK-OOB";

        private const char _hintSeparator = '-';
        private const int _dckvFieldIdx = 1;
        private const int _hintFieldsLength = 3;
        private const int _dcsFieldIdx = 2;

        private readonly IDeviceCommunicationKeyProvider _deviceCommunicationKeyProvider;

        private readonly IKeyHandlingAdapter _keyHandlingAdapter;

        private readonly EndPoint _endPoint;

        private readonly IAmcMetadataRepository _amcMetadataRepository;

        private string _pskIdentity;

        private byte[] _psk;

        public DtlsPskIdentity(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider, IKeyHandlingAdapter keyHandlingAdapter, EndPoint endPoint, IAmcMetadataRepository amcMetadataRepository)
        {
            _deviceCommunicationKeyProvider = deviceCommunicationKeyProvider ?? throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
            _keyHandlingAdapter = keyHandlingAdapter ?? throw new ArgumentNullException(nameof(keyHandlingAdapter));
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _amcMetadataRepository = amcMetadataRepository ?? throw new ArgumentNullException(nameof(amcMetadataRepository));
        }

        public void SkipIdentityHint()
        {
        }

        /// <summary>
        /// Called by the handshake with the server's hint; it stores the salt for this endpoint
        /// before choosing a key, so the salt is saved even if key selection throws.
        /// </summary>
        public void NotifyIdentityHint(byte[] pskIdentityHint)
        {
            if (pskIdentityHint == null)
            {
                throw new ArgumentNullException(nameof(pskIdentityHint));
            }

            if (pskIdentityHint.Length == 0)
            {
                throw new ArgumentException($"Value cannot be an empty collection.", nameof(pskIdentityHint));
            }

            var hint = Encoding.ASCII.GetString(pskIdentityHint);
            var parameters = hint.Split(_hintSeparator);
            // Exactly three fields are required, so a salt that itself contains '-' is rejected.
            if (parameters.Length != _hintFieldsLength)
            {
                throw new ArgumentException("Invalid server hint format.", nameof(pskIdentityHint));
            }

            var dckv = parameters[_dckvFieldIdx];
            var dcs = new DeviceCommunicationSalt(parameters[_dcsFieldIdx]);

            var amcMetadata = new AmcMetadata(dcs);
            _amcMetadataRepository.AddOrUpdate(_endPoint, amcMetadata);

            // DCKV INIT -> provision key is used
            if (String.Equals(dckv, _initDckv, StringComparison.InvariantCulture))
            {
                ProcessProvisionKey(dcs, hint);
            }
            else
            {
                ProcessCustomKey(dcs, hint);
            }
        }

        public byte[] GetPskIdentity()
        {
            return Encoding.ASCII.GetBytes(_pskIdentity);
        }

        public byte[] GetPsk()
        {
            if ((_psk == null) || (_psk.Length == 0))
            {
                throw new InvalidOperationException("Key is not assigned.");
            }

            return _psk;
        }

        private void ProcessProvisionKey(DeviceCommunicationSalt dcs, string hintString)
        {
            // Blocks the handshake thread until the async key lookup finishes, because this
            // callback is synchronous.
            var (dck, isProvisionKeyFixed) = AsyncContext.Run(async () => await _deviceCommunicationKeyProvider.GetProvisionKeyAsync(_endPoint).ConfigureAwait(false));
            // A fixed provisioning key ignores the returned key and derives the PSK from the salt
            // only.
            if (isProvisionKeyFixed)
            {
                _pskIdentity = _pskFixIdentityString;
                _psk = _keyHandlingAdapter.GetPskByFixedKey(dcs);
                return;
            }

            if ((dck == null) || (dck.Length == 0))
            {
                throw new SmartSecInvalidKeyException("No Provision key is passed.", hintString);
            }

            _pskIdentity = _pskOobIdentityString;
            _psk = dck;
        }

        private void ProcessCustomKey(DeviceCommunicationSalt dcs, string hintString)
        {
            // Custom keys are sent with an empty identity; the second value of the lookup is
            // discarded.
            _pskIdentity = string.Empty;
            var (dckDerivationKey, _) = AsyncContext.Run(async () => await _deviceCommunicationKeyProvider.GetCustomKeyAsync(_endPoint).ConfigureAwait(false));
            if ((dckDerivationKey == null) || (dckDerivationKey.Length == 0))
            {
                throw new SmartSecInvalidKeyException("No custom key is passed.", hintString);
            }

            // The PSK is derived from the custom key and the salt sent in the hint.
            _psk = _keyHandlingAdapter.GetDck(dckDerivationKey, dcs);
        }
    }
}
