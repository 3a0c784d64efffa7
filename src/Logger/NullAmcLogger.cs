using System.Net;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.Net.Amc.Communications.Logger;

/// <summary>
/// Null Logger for not logging any message.
/// </summary>
[ExcludeFromCodeCoverage]
internal class NullAmcLogger : IAmcLogger, IDisposable
{
    /// <summary>
    /// Logs the telegram.
    /// </summary>
    /// <param name="endpoint">The remote endpoint.</param>
    /// <param name="direction">The telegram data direction.</param>
    /// <param name="telegram">The telegram to log.</param>
    public void LogTelegram(EndPoint endpoint, Direction direction, string telegram)
    {
    }

    /// <summary>
    /// Logs the message.
    /// </summary>
    /// <param name="endpoint">The remote endpoint.</param>
    /// <param name="direction">The telegram data direction.</param>
    /// <param name="format">The message to log.</param>
    /// <param name="parameters">The message parameters.</param>
    public void LogDebug(EndPoint endpoint, Direction direction, string format, params object[] parameters)
    {
    }

    /// <summary>
    /// Logs the warning message.
    /// </summary>
    /// <param name="endpoint">The remote endpoint.</param>
    /// <param name="direction">The telegram data direction.</param>
    /// <param name="format">The message to log.</param>
    /// <param name="parameters">The message parameters.</param>
    public void LogWarning(EndPoint endpoint, Direction direction, string format, params object[] parameters)
    {
    }

    /// <summary>
    /// Logs the information.
    /// </summary>
    /// <param name="endpoint">The remote endpoint.</param>
    /// <param name="direction">The telegram data direction.</param>
    /// <param name="format">The message to log.</param>
    /// <param name="parameters">The message parameters.</param>
    public void LogInformation(EndPoint endpoint, Direction direction, string format, params object[] parameters)
    {
    }

    /// <summary>
    /// Logs the error.
    /// </summary>
    /// <param name="endpoint">The remote endpoint.</param>
    /// <param name="direction">The telegram data direction.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="format">The message to log.</param>
    /// <param name="parameters">The message parameters.</param>
    public void LogError(EndPoint endpoint, Direction direction, Exception exception, string format, params object[] parameters)
    {
    }

    /// <summary>
    /// Disposes the null logger.
    /// </summary>
    public void Dispose()
    {
    }
}
