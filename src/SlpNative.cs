/*
 * Binds the native SLP library's exported functions by P/Invoke for StatusAPI to call, with no
 * logic of its own. Every call after OpenPrinterMonitor takes the int that open answered as its
 * handle, and each int result is read as an ErrorCode. Buffers cross as IntPtr together with a
 * length passed by reference, so the managed caller supplies the memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ALVIRIO.SDK.SlpRt
{
    /// <summary>
    /// Declarations of the native SLP library (libSlpApi.so / SlpApi.dll).
    /// </summary>
    internal static class SlpNative
    {
        /// <summary>
        /// No prefix or extension is given, so the .NET loader probes the platform's usual forms of
        /// this name, such as SlpApi.dll on Windows and libSlpApi.so on Linux.
        /// </summary>
        private const string Dll = "SlpApi";

        #region ---[Library]---

        [DllImport(Dll)]
        internal static extern int Initialize(string param);

        [DllImport(Dll)]
        internal static extern int Configure(string param);

        [DllImport(Dll)]
        internal static extern int GetCurrentThreadId();

        [DllImport(Dll)]
        internal static extern void OutputDebugMessage(uint level, string module, string caller, string file, int line, uint pid, uint tid, string message);

        #endregion ---[Library]---

        #region ---[Printer]---

        /// <summary>
        /// The result is either a negative ErrorCode or a positive handle, and that handle is the
        /// first argument of every printer call below.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int OpenPrinterMonitor(int type, string name);

        [DllImport(Dll)]
        internal static extern int ClosePrinter(int handle);

        [DllImport(Dll)]
        internal static extern int GetStatus(int handle, ref uint status);

        [DllImport(Dll)]
        internal static extern int GetLabelMode(int handle, ref uint mode);

        [DllImport(Dll)]
        internal static extern int SetLabelMode(int handle, uint mode);

        [DllImport(Dll)]
        internal static extern int LockPrinter(int handle, uint timeout);

        [DllImport(Dll)]
        internal static extern int UnlockPrinter(int handle);

        /// <summary>
        /// outLen is passed by reference so its value can change across the call; DeviceTests
        /// expects the echo printer's answer to be exactly the bytes sent.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int DirectIO(int handle, uint cmdLen, IntPtr cmd, ref uint outLen, IntPtr outData, uint timeout, bool readFlag, byte option);

        [DllImport(Dll)]
        internal static extern int DirectCommand(int handle, string cmdName, string readType, ref uint outLen, IntPtr outData, uint timeout, bool readFlag);

        [DllImport(Dll)]
        internal static extern int ResetPrinter(int handle);

        [DllImport(Dll)]
        internal static extern int PowerOff(int handle);

        /// <summary>
        /// The runtime turns the delegate into a native function pointer that stays valid only
        /// while the managed delegate is reachable, so the caller must keep a reference to it until
        /// the callback is cancelled.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int SetCallback(int handle, FncCbStatus callback);

        [DllImport(Dll)]
        internal static extern int CancelCallback(int handle);

        #endregion ---[Printer]---

        #region ---[Counter and capability]---

        /// <summary>
        /// DeviceTests reads a running total through the byte id 0x80 plus the counter index, for
        /// example 0x84 for DRAWER.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int GetPrnCounter(int handle, ushort id, ref int value);

        [DllImport(Dll)]
        internal static extern int SetPrnCounter(int handle, ushort id);

        [DllImport(Dll)]
        internal static extern int GetCapability(int handle, ref byte typeId, ref byte font, ref byte exrom, ref byte special);

        [DllImport(Dll)]
        internal static extern int GetPrnCapability(int handle, byte id, ref byte len, IntPtr data);

        #endregion ---[Counter and capability]---

        #region ---[ExtendedControl]---

        [DllImport(Dll)]
        internal static extern int OpenDrawer(int handle, byte drawer, byte pulse);

        [DllImport(Dll)]
        internal static extern int ControlFeature(int handle, byte feature, int arg1, int arg2);

        [DllImport(Dll)]
        internal static extern int SendDataFile(int handle, string fileName);

        /// <summary>
        /// devmode and data are raw pointers and size goes in and out; PropertyIsReadAsSet shows
        /// StatusAPI answering size 4 for a null buffer with size 0.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int GetProperty(int handle, IntPtr devmode, byte id, IntPtr data, ref uint size);

        [DllImport(Dll)]
        internal static extern int SetProperty(int handle, IntPtr devmode, byte id, IntPtr data, ref uint size);

        #endregion ---[ExtendedControl]---

        #region ---[Smart Label]---

        [DllImport(Dll)]
        internal static extern int SendSmartLabelFile(int handle, string fileName);

        [DllImport(Dll)]
        internal static extern int ReplaceSmartLabelTextData(int handle, int mapId, string text);

        [DllImport(Dll)]
        internal static extern int ReplaceSmartLabelBarcodeData(int handle, int mapId, string barcodeData);

        [DllImport(Dll)]
        internal static extern int ReplaceSmartLabelImageData(int handle, int mapId, string fileName);

        /// <summary>
        /// The callers pass 1000 as the timeout and 0 as the option, after filling the layout's
        /// maps.
        /// </summary>
        [DllImport(Dll)]
        internal static extern int PrintSmartLabelImageData(int handle, int timeout, byte option);

        #endregion ---[Smart Label]---
    }
}
