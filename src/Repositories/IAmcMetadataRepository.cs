/*
 * Declares storage of AMC metadata per endpoint, with lookup by endpoint.
 */
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Repositories
{
    internal interface IAmcMetadataRepository
    {
        void AddOrUpdate(EndPoint endPoint, AmcMetadata amcMetaData);
        AmcMetadata GetByEndPoint(EndPoint endPoint);
    }
}
