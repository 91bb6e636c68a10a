using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelsaZa.App.Office;

/// <summary>
/// The small amount of COM plumbing the Office automation needs: creating a server by ProgID,
/// telling a dead server from a rejected call, and releasing what was used.
/// </summary>
internal static class Com
{
    // RPC_E_DISCONNECTED, RPC_S_SERVER_UNAVAILABLE, RPC_S_CALL_FAILED and RPC_E_SERVERFAULT.
    private static readonly int[] ServerGone =
        [unchecked((int)0x80010108), unchecked((int)0x800706BA), unchecked((int)0x800706BE), unchecked((int)0x80010105)];

    /// <summary>A new instance of the COM class registered under the ProgID, or null when none is.</summary>
    public static object? Create(string progId) =>
        Type.GetTypeFromProgID(progId) is { } type ? Activator.CreateInstance(type) : null;

    /// <summary>
    /// True when the server died or disconnected; false for anything else, such as a file the
    /// server rejected.
    /// </summary>
    public static bool IsServerGone(Exception e) =>
        e is InvalidComObjectException || (e is COMException && ServerGone.Contains(e.HResult));

    /// <summary>Releases a COM object; null and ordinary objects are ignored.</summary>
    public static void Release(object? obj)
    {
        if (obj != null && Marshal.IsComObject(obj))
            Marshal.ReleaseComObject(obj);
    }

    /// <summary>Twice, because finalizers that run in the first pass can free more objects.</summary>
    public static void Collect()
    {
        for (var pass = 0; pass < 2; pass++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public static List<int> ProcessIds(string name)
    {
        var processes = Process.GetProcessesByName(name);
        var ids = processes.Select(p => p.Id).ToList();
        foreach (var process in processes) process.Dispose();
        return ids;
    }
}
