/*
 * Turns a UNC path into its \\server\share root and asks Windows to connect to that root. Windows
 * shows its own credential prompt, owned by the given window handle. GetShareRoot supplies the
 * root that Connect expects.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace OmniDock.Helpers;

/// <summary>
/// ネットワーク共有（UNC パス）への接続。未接続なら資格情報の入力を含めて Windows に接続させる。
/// </summary>
public static class NetworkShareHelper
{
    public enum ConnectResult { Connected, Cancelled, Unreachable }

    private const int NO_ERROR = 0;
    private const int ERROR_CANCELLED = 1223;
    private const int RESOURCETYPE_DISK = 1;
    private const int CONNECT_INTERACTIVE = 0x08;

    /// <summary>\\server\share\... なら \\server\share を、UNC パスでなければ null を返す。</summary>
    public static string? GetShareRoot(string path)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\", StringComparison.Ordinal))
            return null;

        // Empty entries are dropped, so \\fs\\docs\a.txt and \\fs\docs\a.txt both give \\fs\docs.
        // A bare \\fs has only one part and gives null.
        var parts = path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : null;
    }

    public static ConnectResult Connect(string shareRoot, IntPtr owner)
    {
        // A share that is already reachable needs no connection and shows no prompt.
        if (Directory.Exists(shareRoot))
            return ConnectResult.Connected;

        var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = shareRoot };
        // A null password and user name together with CONNECT_INTERACTIVE let the system ask for
        // credentials. Any error other than cancellation maps to Unreachable.
        return WNetAddConnection3(owner, ref resource, null, null, CONNECT_INTERACTIVE) switch
        {
            NO_ERROR => ConnectResult.Connected,
            ERROR_CANCELLED => ConnectResult.Cancelled,
            _ => ConnectResult.Unreachable,
        };
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection3(IntPtr hwndOwner, ref NETRESOURCE lpNetResource,
        string? lpPassword, string? lpUserName, int dwFlags);
}
