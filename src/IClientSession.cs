namespace Ixdalin.Net.Amc.Communications
{
using System;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// Holding client session with specific <typeparamref name="TClient"/> client instance.
/// </summary>
/// <typeparam name="TClient">The type of the client session.</typeparam>
public interface IClientSession<out TClient> : IDisposable
    {
        /// <summary>
        /// Client.
        /// For example: <see cref="IAccessClient"/>, <see cref="IKeyManagementClient"/>.
        /// </summary>
        TClient Client { get; }
    }
}
