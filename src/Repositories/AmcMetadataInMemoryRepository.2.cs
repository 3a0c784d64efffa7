namespace Ixdalin.Net.Amc.Communications.Repositories
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;

    /// <summary>
    /// Holds metadata per controller end point, shared across the process through GetInstance; a
    /// public constructor still allows separate instances with their own storage.
    /// </summary>
    internal sealed class AmcMetadataInMemoryRepository : IAmcMetadataRepository
    {
        private static readonly Lazy<AmcMetadataInMemoryRepository> _lazyRepository;
        private readonly ConcurrentDictionary<EndPoint, AmcMetadata> _repository;

        static AmcMetadataInMemoryRepository()
        {
            // Lazy gives thread-safe creation of the shared instance on first use of GetInstance.
            _lazyRepository = new Lazy<AmcMetadataInMemoryRepository>(() => new AmcMetadataInMemoryRepository());
        }

        public AmcMetadataInMemoryRepository()
        {
            // Keys are compared with the session end point comparer, so two end point objects that
            // it treats as equal share one entry.
            _repository = new ConcurrentDictionary<EndPoint, AmcMetadata>(new SessionManagement.EndPointEqualityComparer());
        }

        public static IAmcMetadataRepository GetInstance()
        {
            return _lazyRepository.Value;
        }

        public void AddOrUpdate(EndPoint endPoint, AmcMetadata amcMetaData)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            if (amcMetaData == null)
            {
                throw new ArgumentNullException(nameof(amcMetaData));
            }

            // Read then TryUpdate is not atomic: if another thread replaces the value in between,
            // TryUpdate fails and this call's value is silently dropped.
            if (_repository.TryGetValue(endPoint, out var oldValue))
            {
                _repository.TryUpdate(endPoint, amcMetaData, oldValue);
            }
            else
            {
                // If another thread added the key first, TryAdd returns false and this value is
                // dropped.
                _repository.TryAdd(endPoint, amcMetaData);
            }
        }

        public AmcMetadata GetByEndPoint(EndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // Returns null for an unknown end point instead of throwing.
            return _repository.TryGetValue(endPoint, out var value) ? value : null;
        }
    }
}
