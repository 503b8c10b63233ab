/*
 * Reads, writes and deletes NVIDIA driver profile settings through NVAPI, either on the global
 * base profile or on the profile found for an executable. Each public call opens its own driver
 * session through WithSession. That session loads the settings, runs the body and saves only for
 * the write calls. Driver functions are fetched by numeric ID through QueryInterface on every use.
 * Settings travel in zeroed unmanaged buffers whose header word and fields are written at fixed
 * offsets.
 */
using System.Runtime.InteropServices;

namespace EldeVik.Core.Nvidia;

/// <summary>
/// Driver Profile Settings via NVAPI: perfil "Base" (global) e perfil por aplicativo.
/// </summary>
public static class NvApi
{
    /// <summary>
    /// Sentinels returned by GetGlobal and GetApp. Both are negative, so they cannot clash with a
    /// setting value, which GetSetting widens from uint to a non-negative long.
    /// </summary>
    public const long Unset = -1, ProfileNotFound = -2;

    // Setting IDs do perfil NVIDIA.
    public const uint PowerManagement = 274197361;
    public const uint TextureQuality = 13510289;
    public const uint AnisoSampleOpt = 15151633;
    public const uint PreferredRefresh = 6600001;

    /// <summary>
    /// Computed once, on the first read of Available. It is true only when this driver call returns
    /// status 0. Any exception, such as nvapi64.dll failing to load or the ID not resolving, yields
    /// false, and that result is cached.
    /// </summary>
    private static readonly Lazy<bool> _available = new(() =>
    {
        try { return Fn<D0>(0x150E828U)() == 0; }
        catch { return false; }
    });

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface(uint id);

    /// <summary>
    /// Resolves a driver function by ID and wraps it as delegate T. A zero pointer means this
    /// driver lacks the function and becomes an exception. Nothing is cached, so every call repeats
    /// the lookup.
    /// </summary>
    private static T Fn<T>(uint id) where T : Delegate
    {
        var p = QueryInterface(id);
        if (p == IntPtr.Zero) throw new InvalidOperationException($"Funcao NVAPI 0x{id:X8} indisponivel neste driver.");
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    public static bool Available => _available.Value;

    // ---- memoria nao-gerenciada ------------------------------------------
    // NVDRS_SETTING montada a mao: id, tipo e valor atual gravados por offset.
    private const int SettingSize = 12320;
    private const int OffId = 4100, OffType = 4104, OffCurrent = 8220;

    /// <summary>
    /// The caller owns the returned block and must free it with FreeHGlobal; every caller here does
    /// so in a finally. The zero fill leaves unwritten struct fields and string terminators at
    /// zero.
    /// </summary>
    private static IntPtr Zeroed(int size)
    {
        var p = Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
        return p;
    }

    /// <summary>
    /// Any nonzero status counts as failure, and the message carries both the step name and the
    /// status.
    /// </summary>
    private static void Ck(int status, string what)
    { if (status != 0) throw new InvalidOperationException($"NVAPI {what} falhou (status {status})."); }

    // ---- escopo ------------------------------------------------------------

    private static T WithSession<T>(Func<IntPtr, T> body, bool save)
    {
        if (!Available) throw new InvalidOperationException("Driver NVIDIA nao encontrado.");
        Ck(Fn<DOut>(0x0694D52EU)(out var s), "CreateSession");
        try
        {
            // Order matters here: settings are loaded before the body runs, and SaveSettings runs
            // only when save is true and the body returned normally. If the body throws, nothing
            // is saved. The finally passes the session handle to one more driver call whatever
            // happened, and its status is ignored.
            Ck(Fn<DH>(0x375DBD6BU)(s), "LoadSettings");
            var r = body(s);
            if (save) Ck(Fn<DH>(0xFCBC7E14U)(s), "SaveSettings");
            return r;
        }
        finally { Fn<DH>(0xDAD9CFF8U)(s); }
    }

    /// <summary>
    /// The handle is only meaningful inside the session it came from.
    /// </summary>
    private static IntPtr BaseProfile(IntPtr session)
    { Ck(Fn<DHOut>(0xDA8466A0U)(session, out var p), "GetBaseProfile"); return p; }

    private static IntPtr AppProfile(IntPtr session, string exe)
    {
        // Tries the profile-info layout from the largest size and version down. The header word
        // packs the size in the low 16 bits and the version above it, e.g. 24584 | 4 << 16 =
        // 0x46008. Only status -9 moves on to the next smaller layout. Any other failure, or
        // running out of all three layouts, yields IntPtr.Zero.
        foreach (var (size, version) in new[] { (24584, 4), (20488, 3), (16392, 2) })
        {
            var name = Zeroed(4096);
            var profileInfo = Zeroed(size);
            try
            {
                var bytes = System.Text.Encoding.Unicode.GetBytes(exe);
                // At most 4094 bytes are copied into the 4096-byte zeroed buffer, so the last two
                // bytes stay zero as the UTF-16 terminator. Names longer than 2047 characters are
                // cut short.
                Marshal.Copy(bytes, 0, name, Math.Min(bytes.Length, 4094));
                Marshal.WriteInt32(profileInfo, 0, size | (version << 16));
                var status = Fn<DFind>(0xEEE566B2U)(session, name, out var profile, profileInfo);
                if (status == 0) return profile;
                if (status != -9) return IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(profileInfo); }
        }
        return IntPtr.Zero;
    }

    private static long GetSetting(IntPtr session, IntPtr profile, uint id)
    {
        var buf = Zeroed(SettingSize);
        try
        {
            // The header holds size 12320 (0x3020) in the low 16 bits and version 1 above it,
            // giving 0x13020.
            Marshal.WriteInt32(buf, 0, (SettingSize & 0xFFFF) | (1 << 16));
            // Any nonzero status returns Unset instead of throwing.
            if (Fn<DGet>(0x73BF8338U)(session, profile, id, buf) != 0) return Unset;
            // The uint cast keeps a stored 0xFFFFFFFF as 4294967295 rather than -1, so no real
            // value collides with Unset.
            return (uint)Marshal.ReadInt32(buf, OffCurrent);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static void SetSetting(IntPtr session, IntPtr profile, uint id, uint value)
    {
        var buf = Zeroed(SettingSize);
        try
        {
            Marshal.WriteInt32(buf, 0, (SettingSize & 0xFFFF) | (1 << 16));
            // Only the id, type and current value are filled; every other field stays zero from
            // Zeroed.
            Marshal.WriteInt32(buf, OffId, (int)id);
            Marshal.WriteInt32(buf, OffType, 0);            // NVDRS_DWORD_TYPE
            Marshal.WriteInt32(buf, OffCurrent, (int)value);
            Ck(Fn<DSet>(0x577DD202U)(session, profile, buf), "SetSetting");
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// Unlike SetSetting, the status is not passed to Ck, so a rejected delete raises nothing.
    /// </summary>
    private static void DeleteSetting(IntPtr session, IntPtr profile, uint id)
        => Fn<DDel>(0xE4A26362U)(session, profile, id);

    // ---- API publica -------------------------------------------------------

    public static long GetGlobal(uint id) =>
        WithSession(s => GetSetting(s, BaseProfile(s), id), false);
    public static void SetGlobal(uint id, uint value) =>
        WithSession(s => { SetSetting(s, BaseProfile(s), id, value); return 0; }, true);
    public static void ResetGlobal(uint id) =>
        WithSession(s => { DeleteSetting(s, BaseProfile(s), id); return 0; }, true);

    public static long GetApp(string exe, uint id) => WithSession(s =>
    {
        // A missing profile gives ProfileNotFound, which keeps it apart from a setting that failed
        // to read (Unset).
        var p = AppProfile(s, exe);
        return p == IntPtr.Zero ? ProfileNotFound : GetSetting(s, p, id);
    }, false);

    public static bool SetApp(string exe, uint id, uint value) => WithSession(s =>
    {
        // No profile is created, so the caller gets false when none matches exe.
        var p = AppProfile(s, exe);
        if (p == IntPtr.Zero) return false;
        SetSetting(s, p, id, value);
        return true;
    }, true);

    public static void ResetApp(string exe, uint id) => WithSession(s =>
    {
        var p = AppProfile(s, exe);
        // A missing profile is silently ignored.
        if (p != IntPtr.Zero) DeleteSetting(s, p, id);
        return 0;
    }, true);

    // ---- delegates ---------------------------------------------------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D0();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DOut(out IntPtr h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DH(IntPtr h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DHOut(IntPtr h, out IntPtr p);
    /// <summary>
    /// Takes the session, the UTF-16 name buffer, the found profile and the profile-info buffer
    /// whose header AppProfile fills.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DFind(IntPtr h, IntPtr name, out IntPtr p, IntPtr app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DGet(IntPtr h, IntPtr p, uint id, IntPtr s);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DSet(IntPtr h, IntPtr p, IntPtr s);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DDel(IntPtr h, IntPtr p, uint id);
}
