namespace DesktopDataLink.Abstractions;

/// <summary>A failure with a stable code that the local API maps onto its status and error body.</summary>
public sealed class ConnectorException : Exception
{
    public ConnectorException(string code, string message, bool retryable = false, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Retryable = retryable;
    }

    public string Code { get; }

    public bool Retryable { get; }

    /// <summary>The company the failure concerns, when there is one.</summary>
    public string? Company { get; init; }
}

/// <summary>The JSON error body of the local API.</summary>
public sealed record ConnectorError(string Code, string Message, bool Retryable, string InstanceId);
