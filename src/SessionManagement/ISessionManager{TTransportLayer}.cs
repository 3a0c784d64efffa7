/*
 * Declares session handling per endpoint for one transport layer type: get an existing session or
 * create one, or force a new session.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.SessionManagement
{
    internal interface ISessionManager<TTransportLayer> where TTransportLayer : ITransportLayer
    {
        Task<TTransportLayer> GetOrCreateSessionAsync(EndPoint endPoint, CancellationToken cancellationToken);
        void ForceNewSession(EndPoint endPoint);
    }
}
