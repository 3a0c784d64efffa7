/*
 * Keeps the latest metadata for each device endpoint in memory and shares it through one lazily
 * built instance. Keys compare with EndPointEqualityComparer instead of the default EndPoint
 * equality. AddOrUpdate inserts or replaces an entry, while GetByEndPoint returns null for
 * endpoints it has never seen.
 */
using System.Collections.Concurrent;
using System.Net;
using Ixdalin.Net.Amc.Communications.SessionManagement;

namespace Ixdalin.Net.Amc.Communications.Repositories;

/// Holds metadata per controller end point, shared across the process through GetInstance; a
/// public constructor still allows separate instances with their own storage.
internal sealed class AmcMetadataInMemoryRepository : IAmcMetadataRepository
{
	/// <summary>
	/// Lazy builds the shared instance on the first GetInstance call. The public constructor still
	/// allows separate, unshared repositories.
	/// </summary>
	private static readonly Lazy<AmcMetadataInMemoryRepository> _lazyRepository = new(() => new AmcMetadataInMemoryRepository());
	private readonly ConcurrentDictionary<EndPoint, AmcMetadata> _repository;

	public AmcMetadataInMemoryRepository()
	{
		// Keys are compared with the session end point comparer, so two end point objects that
		// it treats as equal share one entry.
		_repository = new ConcurrentDictionary<EndPoint, AmcMetadata>(new EndPointEqualityComparer());
	}

	public static IAmcMetadataRepository GetInstance()
	{
		// Lazy gives thread-safe creation of the shared instance on first use of GetInstance.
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

		// The indexer adds the value or replaces a stored one, also one another thread stored
		// meanwhile.
		_repository[endPoint] = amcMetaData;
	}

	public AmcMetadata? GetByEndPoint(EndPoint endPoint)
	{
		if (endPoint == null)
		{
			throw new ArgumentNullException(nameof(endPoint));
		}
		// An unknown endpoint yields null rather than an exception.
		if (!_repository.TryGetValue(endPoint, out var amcMetadata))
		{
			return null;
		}
		return amcMetadata;
	}
}
