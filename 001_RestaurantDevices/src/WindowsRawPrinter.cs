/*
 * Sends raw bytes to a named Windows print queue and lists the queue names that can be used, both
 * through P/Invoke into winspool. Installed makes a pair of EnumPrinters calls, one for the size
 * and one to fill the buffer, and copies the names out before freeing it. Write opens the printer,
 * wraps one page in one document and closes both in finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Restaurant.Devices;

/// <summary>
/// Сырые байты ESC/POS в очередь печати Windows (winspool, тип данных RAW), минуя драйвер.
/// Вне Windows принтеров нет, а запись бросает PlatformNotSupportedException.
/// </summary>
public static class WindowsRawPrinter
{
    /// <summary>
    /// Laid out like DOC_INFO_1. It is a class, so it is passed by reference, and a null OutputFile
    /// sends the job to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1 { public string? DocName; public string? OutputFile; public string? DataType; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4 { public string? PrinterName; public string? ServerName; public int Attributes; }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo1 info);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    /// <summary>Имена локальных и подключённых принтеров Windows (EnumPrinters, уровень 4).</summary>
    public static IEnumerable<string> Installed()
    {
        if (!OperatingSystem.IsWindows()) return [];
        const int flags = 0x2 | 0x4; // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS
        // This first call has no buffer and only reports the byte size needed, so its false result
        // is expected and ignored.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return [];
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out var count)) throw new Win32Exception();
            var size = Marshal.SizeOf<PrinterInfo4>();
            // ToList copies every name into managed strings before finally frees the buffer; a
            // lazy Select would read freed memory. In a 64-bit process each entry is 24 bytes (two
            // pointers plus an int, padded), so entries start at offsets 0, 24, 48.
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size).PrinterName ?? "").ToList();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Один документ RAW в очередь принтера; любая ошибка спулера — Win32Exception.</summary>
    public static void Write(string printerName, byte[] bytes, string documentName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Печать через очередь Windows доступна только на Windows");
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastPInvokeError(), "Принтер Windows не найден: " + printerName);
        try
        {
            // StartDocPrinter returns the job id, or 0 on failure. The parameterless
            // Win32Exception picks up the error code saved because SetLastError is set.
            if (StartDocPrinter(handle, 1, new DocInfo1 { DocName = documentName, DataType = "RAW" }) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(handle)) throw new Win32Exception();
                if (!WritePrinter(handle, bytes, bytes.Length, out var written)) throw new Win32Exception();
                // A short write is reported as IOException with both counts, for example 100 of
                // 120 bytes.
                if (written != bytes.Length) throw new IOException($"Принтер {printerName} принял {written} из {bytes.Length} байт");
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }
}
