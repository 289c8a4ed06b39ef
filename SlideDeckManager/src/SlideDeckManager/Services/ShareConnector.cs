using SlideDeckManager.Platform;
namespace SlideDeckManager.Services;

/// Names a \\server\share path with Manager's login and keeps that connection
/// alive. On macOS and Linux this discovers the SMB mount and reports an error
/// when it is not there.
public static class ShareConnector
{
    /// <summary>
    /// Passes force through unchanged; returns whatever the platform reports for this path,
    /// possibly null.
    /// </summary>
    public static string? Ensure(string? path, string account, string password, bool force = false) =>
        IPlatform.Current.ConnectShare(path, account, password, force);

    public static void Forget(string? path)
    {
        IPlatform.Current.ForgetShare(path);
    }
}
