/*
 * Supplies the client's PSK identity and key during the DTLS handshake, based on the server's
 * identity hint. NotifyIdentityHint splits the hint into three dash-separated fields and stores
 * the salt from the last field for the endpoint. It then uses the middle field to choose between
 * the provisioning path and the custom-key path, and GetPskIdentity and GetPsk return what that
 * path set. Key lookups are asynchronous but are run to completion synchronously, because
 * BouncyCastle calls these methods synchronously.
 */
using System;
using System.Text;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Repositories;
using Org.BouncyCastle.Crypto.Tls;
using System.Net;
using Nito.AsyncEx;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

// PSK identity. The key is chosen by the identity hint received from the server.
internal sealed class DtlsPskIdentity : TlsPskIdentity
{
   /// Hint format is three '-'-separated fields, with the key version second and the salt
   /// third, for example "X-INIT-abc" selects the provisioning key with salt "abc".
   private const string _initDckv = "INIT";
   private const string _pskFixIdentityString = "DCK-FIX";
   private const string _pskOobIdentityString = "DCK-OOB";
   private const char _hintSeparator = '-';

   /// <summary>
   /// The hint layout is prefix-version-salt: for example "X-INIT-ab12" gives version INIT and salt
   /// ab12, which selects provisioning.
   /// </summary>
   private const int _dckvFieldIdx = 1;
   private const int _hintFieldsLength = 3;
   private const int _dcsFieldIdx = 2;

   private readonly IDeviceCommunicationKeyProvider _deviceCommunicationKeyProvider;
   private readonly IKeyHandlingAdapter _keyHandlingAdapter;
   private readonly EndPoint _endPoint;
   private readonly IAmcMetadataRepository _amcMetadataRepository;

   /// <summary>
   /// Both stay unset until NotifyIdentityHint has run, and the getters depend on that.
   /// </summary>
   private string _pskIdentity;
   private byte[] _psk;

   public DtlsPskIdentity(
      IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider,
      IKeyHandlingAdapter keyHandlingAdapter,
      EndPoint endPoint,
      IAmcMetadataRepository amcMetadataRepository)
   {
      _deviceCommunicationKeyProvider = deviceCommunicationKeyProvider ?? throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
      _keyHandlingAdapter = keyHandlingAdapter ?? throw new ArgumentNullException(nameof(keyHandlingAdapter));
      _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
      _amcMetadataRepository = amcMetadataRepository ?? throw new ArgumentNullException(nameof(amcMetadataRepository));
   }

   public void SkipIdentityHint() 
   {
      // skipping the identity hint
   }

   /// Called by the handshake with the server's hint; it stores the salt for this endpoint
   /// before choosing a key, so the salt is saved even if key selection throws.
   public void NotifyIdentityHint(byte[] pskIdentityHint)
   {
      if (pskIdentityHint == null)
      {
         throw new ArgumentNullException(nameof(pskIdentityHint));
      }

      if (pskIdentityHint.Length == 0)
      {
         throw new ArgumentException("Value cannot be an empty collection.", nameof(pskIdentityHint));
      }

      var hintString = Encoding.ASCII.GetString(pskIdentityHint);
      // A salt containing '-' adds fields and fails the count check below.
      var hintFields = hintString.Split(_hintSeparator);
      if (hintFields.Length != _hintFieldsLength)
      {
         // Exactly three fields are required, so a salt that itself contains '-' is rejected.
         throw new ArgumentException("Invalid server hint format.", nameof(pskIdentityHint));
      }

      var dckv = hintFields[_dckvFieldIdx];
      var dcs = new DeviceCommunicationSalt(hintFields[_dcsFieldIdx]);

      var metadata = new AmcMetadata(dcs);
      // The salt is stored before any key lookup, so it is recorded even when a key path later
      // throws.
      _amcMetadataRepository.AddOrUpdate(_endPoint, metadata);

      // The match is exact and case-sensitive, so any other version, such as "init", takes the
      // custom-key path.
      if (string.Equals(dckv, _initDckv, StringComparison.InvariantCulture))
      {
         ProcessProvisionKey(dcs, hintString);
      }
      else
      {
         ProcessCustomKey(dcs, hintString);
      }
   }

   public byte[] GetPskIdentity()
   {
      return Encoding.ASCII.GetBytes(_pskIdentity);
   }

   public byte[] GetPsk()
   {
      if (_psk is null or { Length: 0 })
      {
         throw new InvalidOperationException("Key is not assigned.");
      }

      return _psk;
   }

   private void ProcessProvisionKey(DeviceCommunicationSalt dcs, string hintString)
   {
      // The provider also reports whether the provisioning key is fixed; a fixed key ignores any
      // returned bytes and derives the PSK from the salt instead.
      var provisionKey = AsyncContext.Run(async () => await _deviceCommunicationKeyProvider.GetProvisionKeyAsync(_endPoint).ConfigureAwait(false));
      var isProvisionKeyFixed = provisionKey.IsStillNeeded;

      // A fixed provisioning key ignores the returned key and derives the PSK from the salt
      // only.
      // Blocks the handshake thread until the async key lookup finishes, because this
      // callback is synchronous.
      if (isProvisionKeyFixed)
      {
         _pskIdentity = _pskFixIdentityString;
         _psk = _keyHandlingAdapter.GetPskByFixedKey(dcs);
      }
      else
      {
         if (provisionKey.ProvisionKey is null or { Length: 0 })
         {
            throw new SmartSecInvalidKeyException("No Provision key is passed.", hintString);
         }

         _pskIdentity = _pskOobIdentityString;
         // The out-of-band key is used directly as the PSK.
         _psk = provisionKey.ProvisionKey;
      }
   }

   private void ProcessCustomKey(DeviceCommunicationSalt dcs, string hintString)
   {
      // When hint is the custom key, PSK identity must be empty string to resume a provisioned session.
      
      // Custom keys are sent with an empty identity; the second value of the lookup is
      // discarded.
      _pskIdentity = string.Empty;

      var customKey = AsyncContext.Run(async () => await _deviceCommunicationKeyProvider.GetCustomKeyAsync(_endPoint).ConfigureAwait(false));

      if (customKey.CustomKey is null or { Length: 0 })
      {
         throw new SmartSecInvalidKeyException("No custom key is passed.", hintString);
      }

      // The PSK is derived from the custom key together with the salt, not taken as the raw custom
      // key.
      _psk = _keyHandlingAdapter.GetDck(customKey.CustomKey, dcs);
   }
}
