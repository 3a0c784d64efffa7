namespace Ixdalin.Net.Amc.Communications
{
using System;
using System.Net;

/// <summary>
/// This enum specifies the direction of data flow.
/// </summary>
public enum Direction
    {
        /// <summary>
        /// None indicates that the direction is independent from the data flow.
        /// </summary>
        None,

        /// <summary>
        /// Sending direction specifies a sending data flow.
        /// </summary>
        Sending,

        /// <summary>
        /// Receiving direction specifies a receiving data flow.
        /// </summary>
        Receiving
    }

    /// <summary>
    /// This interface defines methods that are used for logging debug information for communication layer.
    /// </summary>
    public interface IAmcLogger : IDisposable
    {
        /// <summary>
        /// Logs telegram.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="direction">Direction of data flow.</param>
        /// <param name="telegram">Data to log.</param>
        void LogTelegram(EndPoint endpoint, Direction direction, string telegram);

        /// <summary>
        /// Logs a message in debug level.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="direction">Direction of data flow.</param>
        /// <param name="format">The message.</param>
        /// <param name="parameters">The optional parameters of the message.</param>
        void LogDebug(EndPoint endpoint, Direction direction, string format, params object[] parameters);

        /// <summary>
        /// Logs a message in warning level.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="direction">Direction of data flow.</param>
        /// <param name="format">The message.</param>
        /// <param name="parameters">The optional parameters of the message.</param>
        void LogWarning(EndPoint endpoint, Direction direction, string format, params object[] parameters);

        /// <summary>
        /// Logs a message in information level.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="direction">Direction of data flow.</param>
        /// <param name="format">The message.</param>
        /// <param name="parameters">The optional parameters of the message.</param>
        void LogInformation(EndPoint endpoint, Direction direction, string format, params object[] parameters);

        /// <summary>
        /// Logs an exception in error level.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="direction">Direction of data flow.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The message.</param>
        /// <param name="parameters">The optional parameters of the message.</param>
        void LogError(EndPoint endpoint, Direction direction, Exception exception, string format, params object[] parameters);
    }
}
