/*
 * Copies a native DEVMODEW into a managed byte array sized from its header as the fixed part plus
 * the driver-private bytes, so the copy survives after the native buffer is freed.
 */
using System;
using System.Runtime.InteropServices;

namespace AlivePrintSpooler.WinSpool;

internal static class DevModeUtil
{
    public static byte[]? CopyDevModeBytes(nint pDevMode)
    {
        if (pDevMode == IntPtr.Zero) return null;

        try
        {
            // DEVMODEW layout:
            // offset 68: dmSize (WORD)
            // offset 70: dmDriverExtra (WORD)
            var dmSize = (ushort)Marshal.ReadInt16(pDevMode, 68);
            var dmDriverExtra = (ushort)Marshal.ReadInt16(pDevMode, 70);

            int total = dmSize + dmDriverExtra;
            // Zero, or anything over 64 KiB, is treated as invalid and yields null.
            if (total <= 0 || total > 1024 * 64) return null;

            var buf = new byte[total];
            Marshal.Copy(pDevMode, buf, 0, total);
            return buf;
        }
        catch
        {
            return null;
        }
    }
}
