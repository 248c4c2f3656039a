namespace DesktopDataLink.Core.Discovery;

/// <summary>
/// Describes a running local AddOn API endpoint on the machine:
/// a localhost port and the key clients must present in the API-key
/// header. Written to a well-known JSON file.
/// </summary>
public sealed record EndpointDescriptor(
    int Port,
    string Key,
    string InstanceId,
    int ProcessId,
    string Protocol,
    string Version,
    DateTimeOffset StartedUtc);
