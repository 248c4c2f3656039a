namespace DesktopDataLink.Core.Rights;

/// <summary>The signed-in user's access token and the subject it was issued to.</summary>
public sealed record UserToken(string AccessToken, string Subject);
