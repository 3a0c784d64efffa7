/*
 * A value type that pairs a one-byte service id with the layer it belongs to, so the same id on
 * the normal and on the secure layer stays distinct. Equality, hashing and both operators compare
 * both parts. That lets the type be used with Contains, as a dictionary key and in Where filters
 * on received packets.
 */
namespace Ixdalin.Net.Amc.Communications.ServiceInventory;

/// <summary>
/// Service.
/// </summary>
internal readonly struct ServiceIdentifier : IEquatable<ServiceIdentifier>
{
	/// <summary>
	/// Create a service.
	/// </summary>
	/// <param name="serviceId">Service ID.</param>
	/// <param name="serviceLayer"><see cref="ServiceLayer"/>.</param>
	public ServiceIdentifier(byte serviceId, ServiceLayer serviceLayer)
	{
		ServiceId = serviceId;
		ServiceLayer = serviceLayer;
	}

	/// <summary>
	/// Service ID.
	/// </summary>
	public byte ServiceId { get; }

	/// <summary>
	/// <see cref="ServiceLayer"/> the service is on.
	/// </summary>
	public ServiceLayer ServiceLayer { get; }

	/// <summary>
	/// Service identifier for AMC Service ServiceInventory.
	/// </summary>
	public static ServiceIdentifier Inventory => new(0, ServiceLayer.Normal);

	/// <summary>
	/// Service identifier for AMC Service DTLS.
	/// </summary>
	public static ServiceIdentifier Dtls => new(16, ServiceLayer.Normal);

	/// <summary>
	/// Service identifier for AMC SecureServiceInventory.
	/// </summary>
	public static ServiceIdentifier SecureInventory => new(0, ServiceLayer.Secure);

	/// <summary>
	/// Service identifier for AMC NetworkConfiguration.
	/// </summary>
	public static ServiceIdentifier NetworkConfiguration => new(16, ServiceLayer.Secure);

	/// <summary>
	/// Service identifier for AMC KeyManagement.
	/// </summary>
	public static ServiceIdentifier KeyManagement => new(17, ServiceLayer.Secure);

	/// <summary>
	/// Service identifier for AMC AccessControlManagement.
	/// </summary>
	public static ServiceIdentifier AccessControlManagement => new(18, ServiceLayer.Secure);

	/// <summary>
	/// Returns whether the <see cref="ServiceIdentifier"/> is the same as <paramref name="other"/>.
	/// </summary>
	public bool Equals(ServiceIdentifier other)
	{
		// Example: Dtls (16, Normal) and NetworkConfiguration (16, Secure) share an id but are not
		// equal.
		return ServiceId == other.ServiceId && ServiceLayer == other.ServiceLayer;
	}

	/// <inheritdoc/>
	public override bool Equals(object? obj)
	{
		return obj is ServiceIdentifier other && Equals(other);
	}

	/// <inheritdoc/>
	public override int GetHashCode()
	{
		unchecked
		{
			// The largest product is 255 * 397 = 101235, which fits in an int. The layer's byte
			// value is then xored in, so equal pairs always hash equal.
			// Multiplying by 397 spreads the ID before mixing in the layer; unchecked permits
			// overflow. Example: ID 0x10 on Secure gives 16*397 ^ 1 = 6353.
			return (ServiceId.GetHashCode() * 397) ^ (byte)ServiceLayer;
		}
	}

	/// <summary>
	/// Returns whether the <see cref="ServiceIdentifier"/> is the same as <paramref name="right"/>.
	/// </summary>
	public static bool operator ==(ServiceIdentifier left, ServiceIdentifier right)
	{
		// The static object.Equals boxes both values and ends in the Equals(ServiceIdentifier)
		// overload, so the operators give the same result as Equals.
		return Equals(left, right);
	}

	/// <summary>
	/// Returns whether the <see cref="ServiceIdentifier"/> is not the same as <paramref name="right"/>.
	/// </summary>
	public static bool operator !=(ServiceIdentifier left, ServiceIdentifier right)
	{
		return !Equals(left, right);
	}
}
