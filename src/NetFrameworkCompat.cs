#if NETFRAMEWORK
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace FO3Launcher;

/// <summary>The newer .NET members the launcher calls that neither .NET Framework 4.8 nor Polyfill has.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class NetFrameworkCompat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    extension(Application)
    {
        /// <summary>False where the system has no DPI awareness contexts (before Windows 10 1703, or not Windows).</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode)
        {
            // DPI_AWARENESS_CONTEXT values: UNAWARE -1, SYSTEM_AWARE -2, PER_MONITOR_AWARE -3,
            // PER_MONITOR_AWARE_V2 -4, UNAWARE_GDISCALED -5.
            var context = highDpiMode switch
            {
                HighDpiMode.DpiUnaware => -1,
                HighDpiMode.SystemAware => -2,
                HighDpiMode.PerMonitor => -3,
                HighDpiMode.PerMonitorV2 => -4,
                _ => -5,
            };
            try
            {
                return SetProcessDpiAwarenessContext(new IntPtr(context));
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    extension(string value)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            var builder = new StringBuilder();
            var start = 0;
            int hit;
            while ((hit = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                builder.Append(value, start, hit - start).Append(newValue);
                start = hit + oldValue.Length;
            }
            return builder.Append(value, start, value.Length - start).ToString();
        }
    }

    extension(PublicKey key)
    {
        /// <summary>DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm OID, parameters }, BIT STRING key }.</summary>
        public byte[] ExportSubjectPublicKeyInfo()
        {
            var algorithm = Der(0x30, [.. CryptoConfig.EncodeOID(key.Oid.Value), .. key.EncodedParameters.RawData]);
            var bits = Der(0x03, [0x00, .. key.EncodedKeyValue.RawData]);
            return Der(0x30, [.. algorithm, .. bits]);
        }
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        var length = new List<byte>();
        for (var n = content.Length; n > 0; n >>= 8)
            length.Insert(0, (byte)n);
        if (content.Length >= 0x80)
            length.Insert(0, (byte)(0x80 | length.Count));
        else
            length = [(byte)content.Length];
        return [tag, .. length, .. content];
    }
}
#endif
