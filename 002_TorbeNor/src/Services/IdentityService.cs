namespace TorbeNor.Services;

/// <summary>Who the user is when they write a comment.</summary>
public static class IdentityService
{
    /// <summary>
    /// The name new comments are signed with: the name set in the settings, or else the Windows
    /// user's name.
    /// </summary>
    public static string AuthorName
        => string.IsNullOrWhiteSpace(AppSettings.Current.IdName) ? Environment.UserName : AppSettings.Current.IdName.Trim();
}
