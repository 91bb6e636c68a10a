// Stand-in for the Windows COM registry, which Mono lacks (its Type.GetTypeFromProgID throws).
// A Harmony prefix on the public Type.GetTypeFromProgID(string) answers with the registered
// stand-in class whose [ProgId] matches, and null for any other ProgID, as on a PC without it.
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace SelsaZa.OfficeStandIns;

public static class ComRegistry
{
    private static Type[] _registered = [];
    private static bool _patched;

    /// <summary>Registers the given stand-ins in place of any before; with none given, all of them.</summary>
    public static void Register(params Type[] standIns)
    {
        _registered = standIns.Length > 0 ? standIns : [typeof(WordApplication), typeof(OutlookApplication)];
        if (_patched) return;
        new Harmony("SelsaZa.OfficeStandIns").Patch(
            AccessTools.Method(typeof(Type), nameof(Type.GetTypeFromProgID), [typeof(string)]),
            prefix: new HarmonyMethod(typeof(ComRegistry), nameof(GetTypeFromProgID)));
        _patched = true;
    }

    private static bool GetTypeFromProgID(string progID, ref Type? __result)
    {
        // ProgIDs are not case-sensitive on Windows.
        __result = _registered.FirstOrDefault(type =>
            string.Equals(type.GetCustomAttribute<ProgIdAttribute>()?.Value, progID, StringComparison.OrdinalIgnoreCase));
        return false;
    }
}
