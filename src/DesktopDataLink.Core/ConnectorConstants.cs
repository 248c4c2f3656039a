namespace DesktopDataLink.Core;

/// <summary>
/// Transport constants shared by the AddOn API and its clients.
/// Both ends must agree on the route shape, header name, and
/// discovery file location.
/// </summary>
public static class ConnectorConstants
{
    /// <summary>
    /// Header that carries the API key; the API and its clients must use the same name.
    /// </summary>
    public const string ApiKeyHeaderName = "X-DataLink-Key";

    public const string ApiVersion = "v1";

    /// <summary>Vendor directory under %ProgramData% and %LOCALAPPDATA%.</summary>
    public const string VendorFolder = "Dortania";

    /// <summary>Per-product directory under the vendor directory.</summary>
    public const string ProductFolder = "DataLink";

    /// <summary>The pre-rename product directory.</summary>
    public const string LegacyProductFolder = "ExcelConnector";

    /// <summary>
    /// Name of the discovery file; both ends must look for this exact name.
    /// </summary>
    public const string EndpointFileName = "endpoint.json";

    /// <summary>
    /// The update manifest AppId under which builds are published.
    /// </summary>
    public const string UpdateAppId = "Dortania.DataLink";

    /// <summary>
    /// Header that carries the instance identity, separate from the key header.
    /// </summary>
    public const string InstanceHeaderName = "X-DataLink-Instance";

    public const string ProviderId = "business-nxt";
}
