namespace Ixdalin.Net.Amc.Communications.Logger
{
    using System.Diagnostics.CodeAnalysis;
    using System.Net;

    /// <summary>
    /// A logger whose every method does nothing, used when no logger is given.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class NullAmcLogger : IAmcLogger
    {
        public void LogTelegram(EndPoint endpoint, Direction direction, string telegram)
        {
        }

        public void LogDebug(EndPoint endpoint, Direction direction, string format, params object[] parameters)
        {
        }

        public void LogWarning(EndPoint endpoint, Direction direction, string format, params object[] parameters)
        {
        }

        public void LogInformation(EndPoint endpoint, Direction direction, string format, params object[] parameters)
        {
        }

        public void LogError(EndPoint endpoint, Direction direction, System.Exception exception, string format, params object[] parameters)
        {
        }

        public void Dispose()
        {
        }
    }
}
