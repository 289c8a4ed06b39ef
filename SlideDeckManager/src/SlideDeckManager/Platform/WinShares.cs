using System.Runtime.InteropServices;

namespace SlideDeckManager.Platform;

/// <summary>
/// Connects to the room machine's share with its own stored account (WNetAddConnection2),
/// instead of relying on credentials Windows has cached
/// (error 1219 "multiple connections to a server as the same user...").
/// Username and password are passed separately.
/// </summary>
internal static class WinShares
{
    private const int RESOURCETYPE_DISK = 1;
    private const int RESOURCEDISPLAYTYPE_GENERIC = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class NETRESOURCE
    {
        public int dwScope = 0;
        public int dwType = RESOURCETYPE_DISK;
        public int dwDisplayType = RESOURCEDISPLAYTYPE_GENERIC;
        public int dwUsage = 0;
        public string? lpLocalName = null;
        public string? lpRemoteName;
        public string? lpComment = null;
        public string? lpProvider = null;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NETRESOURCE nr, string? password, string? username, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    /// <summary>
    /// Maps each share root to when it last connected. Keys ignore case, so \\ROOM1-PC\Decks and
    /// \\room1-pc\decks share one entry.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Connected = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Lock = new();

    /// <summary>Returns null on success, or a readable reason.</summary>
    public static string? Ensure(string path, string account, string password, bool force = false)
    {
        var root = Sdm.Shared.Protocol.ShareRootFromUnc(path);
        if (root == null) return null;                      // a local path; nothing to connect
        if (string.IsNullOrWhiteSpace(account)) return null; // no account to connect with

        lock (Lock)
        {
            // Within ten minutes of a good connect the WNet call is skipped. force bypasses this,
            // and Forget clears the entry.
            if (!force && Connected.TryGetValue(root, out var when) && DateTime.Now - when < TimeSpan.FromMinutes(10))
                return null;          // connected recently
        }

        // root came from a UNC path above, so a host is assumed present.
        var host = Sdm.Shared.Protocol.HostFromUnc(root)!;

        // What to pass as the username. A local account on the room PC is simply that
        // name. Otherwise it is qualified as HOST\user — passed separately, not as one string.
        string username;
        if (account.Contains('\\') || account.Contains('@'))
            username = account;
        else if (System.Net.IPAddress.TryParse(host, out _) || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            username = account;                             // an IP or mDNS name is the room PC → local account
        else
            username = host + "\\" + account;              // a hostname: qualify the account with it

        var nr = new NETRESOURCE { lpRemoteName = root };

        // Passing the password separately (not inside the username string) is the
        // only form Windows parses reliably. A stored blank password is passed
        // through as empty; the room's own rules then decide whether it's allowed.
        int code = WNetAddConnection2(nr, password ?? "", username, 0);

        // 1219 means a connection to this server already exists under other credentials. It is
        // cancelled with force=true and the connect is tried once more.
        if (code == 1219)
        {
            // Already connected (by Windows, or by a previous attempt with other
            // credentials). Drop the connection to this share and connect afresh with
            // what we've got, so the call reflects the CURRENT login details.
            WNetCancelConnection2(root, 0, true);
            code = WNetAddConnection2(nr, password ?? "", username, 0);
            // Getting 1219 again means another connection to the server, under other credentials,
            // is still in place, so this share isn't connected with ours: that is a failure.
        }

        // 85 ("already assigned") also counts as connected. Only successful connects are
        // timestamped, so a failure is retried on the next call.
        if (code == 0 || code == 85)
        {
            lock (Lock)
            {
                Connected[root] = DateTime.Now;
            }
            return null;
        }
        return Describe(code, root);
    }

    /// <summary>Drop anything cached for this share so the next Ensure starts clean.</summary>
    public static void Forget(string path)
    {
        var root = Sdm.Shared.Protocol.ShareRootFromUnc(path);
        if (root == null) return;
        lock (Lock) Connected.Remove(root);
    }

    /// <summary>
    /// Turns a Win32 error code from the connect into an operator-facing message. Codes not listed
    /// fall back to a generic message that includes the number.
    /// </summary>
    public static string Describe(int code, string? root)
    {
        return code switch
        {
            5 =>  $"Access denied to {root}. Check the account has permission on the room PC.",
            53 => $"{root}: the room PC can't be found on the network.",
            67 => $"{root}: the share name wasn't found on the room PC.",
            86 or 1326 => $"{root}: the account name or password was rejected. Check Event settings match the Room Client.",
            1311 => $"{root}: no logon server available.",
            1327 => $"{root}: account restriction (blank passwords aren't allowed over the network).",
            1330 => $"{root}: the account's password has expired.",
            1331 => $"{root}: the account is disabled.",
            1909 => $"{root}: the account is locked out.",
            1203 or 1222 => $"{root}: no network path. Is the room PC on and connected?",
            1219 => $"{root}: this computer is already connected to the room PC under another account. Disconnect that connection and try again.",
            _ => $"{root}: Windows error {code} when connecting.",
        };
    }
}
