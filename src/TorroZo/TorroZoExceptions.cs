namespace TorroZo;

/// <summary>
/// Business error that carries the HTTP status code, error code and details of its response.
/// </summary>
public class TorroZoException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TorroZoException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="statusCode">The HTTP status code, 400 unless given.</param>
    /// <param name="errorCode">Optional error code for clients.</param>
    /// <param name="details">Optional error details.</param>
    public TorroZoException(string message, int statusCode = 400, string? errorCode = null, object? details = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        Details = details;
    }

    /// <summary>
    /// The HTTP status code of the response.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Error code for client-side error handling.
    /// </summary>
    public string? ErrorCode { get; }

    /// <summary>
    /// Additional error details.
    /// </summary>
    public object? Details { get; }
}

/// <summary>
/// Security error of the TorroZo platform.
/// </summary>
public class TorroZoSecurityException : System.Security.SecurityException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TorroZoSecurityException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    public TorroZoSecurityException(string message) : base(message)
    {
    }
}
