namespace brimeVel.Client.Core;

/// <summary>
/// Thrown by <see cref="MudConnection.ConnectAsync"/> when the profile had
/// <see cref="ConnectionProfile.UseSsl"/> turned on but the TLS handshake
/// never completed — TCP itself connected fine, so the server exists, this
/// failure simply means it doesn't speak TLS on the configured port.
/// <see cref="SessionManager.ConnectAsync"/> catches this to transparently
/// fall back to a plain Telnet connection.
/// </summary>
public class TlsHandshakeFailedException : Exception
{
    /// <summary>
    /// The inner exception carries the handshake error. SessionManager catches this type only when
    /// the profile has UseSsl set.
    /// </summary>
    public TlsHandshakeFailedException(string message, Exception inner) : base(message, inner) { }
}
