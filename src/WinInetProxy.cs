/*
 * Reads and writes the current user's WinInet proxy settings for the default connection (the
 * auto-config URL and the proxy-type flags), and asks WinInet to reload them. Read and Write each
 * lay two Option entries back to back in one unmanaged block, URL first and flags second. They
 * point a two-entry OptionList at that block and pass it to InternetQueryOptionW or
 * InternetSetOptionW. Write only changes the stored settings; NotifySettingsChanged is a separate
 * call that tells WinInet to pick them up. UsesMachineProxy checks the policy that makes these
 * settings machine-wide.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Fendebex;

internal static class WinInetProxy
{
    private const uint Direct = 1;
    private const uint ManualProxy = 2;
    private const uint AutoConfig = 4;
    private const uint AutoDetect = 8;
    /// <summary>
    /// Mask of every proxy-type bit: 1|2|4|8 = 15.
    /// </summary>
    public const uint ProxyTypes =
        Direct
        | ManualProxy
        | AutoConfig
        | AutoDetect;
    /// <summary>
    /// Direct plus auto-config, 1|4 = 5: use a PAC URL, otherwise connect directly.
    /// </summary>
    public const uint PacFlags =
        Direct
        | AutoConfig;
    private const uint PerConnectionOption = 75;
    private const uint Refresh = 37;
    private const uint ProxySettingsChanged = 95;
    /// <summary>
    /// Read queries the flags through option GetFlags, while Write sets them through option
    /// SetFlags.
    /// </summary>
    private const uint GetFlags = 10;
    private const uint SetFlags = 1;
    private const uint AutoConfigUrl = 4;

    /// <summary>
    /// True only when the policy value exists as a DWORD equal to 0. A missing key, a missing value
    /// or any other value or type gives false.
    /// </summary>
    public static bool UsesMachineProxy()
    {
        using var policy = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
        var perUser = policy?.GetValue("ProxySettingsPerUser");
        return perUser is int value && value == 0;
    }

    public static ProxyConfiguration Read()
    {
        int optionSize = Marshal.SizeOf<Option>();
        nint memory = Marshal.AllocHGlobal(optionSize * 2);
        nint url = 0;
        try
        {
            Marshal.StructureToPtr(new Option { Name = AutoConfigUrl }, memory, false);
            Marshal.StructureToPtr(new Option { Name = GetFlags }, memory + optionSize, false);
            var request = new OptionList(memory);
            uint size = request.Size;
            bool success = InternetQueryOption(0, PerConnectionOption, ref request, ref size);
            // The error is captured right after the call, before any other P/Invoke can overwrite
            // it.
            int error = Marshal.GetLastPInvokeError();

            // The URL pointer is taken before the success check so that the finally block frees a
            // string WinInet may have allocated. WinInet allocates it with GlobalAlloc, hence
            // GlobalFree.
            url = Marshal.PtrToStructure<Option>(memory).Value.Pointer;
            if (!success)
            {
                throw new AppError($"Не удалось прочитать настройки прокси Windows ({error}).");
            }

            return new ProxyConfiguration(
                Marshal.PtrToStructure<Option>(memory + optionSize).Value.Flags,
                Marshal.PtrToStringUni(url) ?? "");
        }
        finally
        {
            if (url != 0)
            {
                GlobalFree(url);
            }
            Marshal.FreeHGlobal(memory);
        }
    }

    public static void Write(ProxyConfiguration configuration)
    {
        int optionSize = Marshal.SizeOf<Option>();
        nint memory = Marshal.AllocHGlobal(optionSize * 2);
        nint url = Marshal.StringToHGlobalUni(configuration.Url);
        try
        {
            Marshal.StructureToPtr(new Option
            {
                Name = AutoConfigUrl,
                Value = new OptionValue { Pointer = url },
            }, memory, false);
            Marshal.StructureToPtr(new Option
            {
                Name = SetFlags,
                Value = new OptionValue { Flags = configuration.Flags },
            }, memory + optionSize, false);
            var request = new OptionList(memory);
            if (!InternetSetOptions(0, PerConnectionOption, ref request, request.Size))
            {
                throw new AppError($"Не удалось изменить настройки прокси Windows ({Marshal.GetLastPInvokeError()}).");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(url);
            Marshal.FreeHGlobal(memory);
        }
    }

    public static void NotifySettingsChanged()
    {
        // Short-circuits: if the settings-changed notification fails, Refresh is not sent.
        if (!InternetSetOption(0, ProxySettingsChanged, 0, 0)
            || !InternetSetOption(0, Refresh, 0, 0))
        {
            throw new AppError($"Не удалось обновить настройки прокси Windows ({Marshal.GetLastPInvokeError()}).");
        }
    }

    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    private static extern bool InternetQueryOption(
        nint handle,
        uint option,
        ref OptionList list,
        ref uint size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOptions(
        nint handle,
        uint option,
        ref OptionList list,
        uint size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOption(
        nint handle,
        uint option,
        nint buffer,
        uint size);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    /// <summary>
    /// Mirrors INTERNET_PER_CONN_OPTION_LIST. Size must hold the struct's own size. Connection
    /// stays 0 for the default connection, and Error is filled in by WinInet.
    /// </summary>
    private struct OptionList
    {
        public uint Size;
        public nint Connection;
        public uint Count;
        public uint Error;
        public nint Options;

        public OptionList(nint options)
        {
            Size = (uint)Marshal.SizeOf<OptionList>();
            Count = 2;
            Options = options;
        }
    }

    private struct Option
    {
        public uint Name;
        public OptionValue Value;
    }

    /// <summary>
    /// A union: the same 8 bytes hold either a DWORD of flags or a string pointer, depending on the
    /// option's Name.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    private struct OptionValue
    {
        [FieldOffset(0)]
        public uint Flags;
        [FieldOffset(0)]
        public nint Pointer;
    }
}
