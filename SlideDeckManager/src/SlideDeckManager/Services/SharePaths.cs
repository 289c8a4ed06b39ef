/*
 * Maps share paths to local ones through IPlatform.Current; LocalOrNull returns null for null
 * input without calling the platform.
 */
using SlideDeckManager.Platform;
namespace SlideDeckManager.Services;

public static class SharePaths
{
    public static string Local(string path) => IPlatform.Current.LocalPath(path);

    public static string? LocalOrNull(string? path) =>
        path is null ? null : Local(path);
}
