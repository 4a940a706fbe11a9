/*
 * Covers the life of a StatusAPI object: opening a printer by name, reading its status and label
 * mode, and locking it against other objects on the same printer. Open is shared by the other test
 * classes and fails the calling test when the open does not succeed.
 */
using Xunit;

namespace ALVIRIO.SDK.SlpRt.Tests
{
    /// <summary>
    /// Open, status, label mode and lock through StatusAPI.
    /// </summary>
    public class PrinterTests
    {
        internal static StatusAPI Open(string name)
        {
            StatusAPI api = new StatusAPI();
            Assert.Equal(ErrorCode.SUCCESS, api.OpenMonPrinter(OpenType.TYPE_PRINTER, name));
            return api;
        }

        [Fact]
        public void OpenAndClose()
        {
            StatusAPI api = new StatusAPI();
            Assert.Equal(ErrorCode.SUCCESS, api.OpenMonPrinter(OpenType.TYPE_PRINTER, "SLP650"));
            Assert.True(api.IsValid);
            // A second open on an object that is already open answers ERR_OPENED; closing then
            // makes IsValid false.
            Assert.Equal(ErrorCode.ERR_OPENED, api.OpenMonPrinter(OpenType.TYPE_PRINTER, "SLP650"));
            Assert.Equal(ErrorCode.SUCCESS, api.CloseMonPrinter());
            Assert.False(api.IsValid);

            // A failed open keeps its code in LastError and leaves the object invalid.
            Assert.Equal(ErrorCode.ERR_NO_PRINTER, api.OpenMonPrinter(OpenType.TYPE_PRINTER, "Unknown"));
            Assert.Equal(ErrorCode.ERR_NO_PRINTER, api.LastError);
            Assert.False(api.IsValid);
        }

        [Fact]
        public void StatusIsThePrintersWord()
        {
            StatusAPI api = Open("SLP-status");
            Assert.Equal((ASB)0, api.Status);
            Assert.Equal(ErrorCode.SUCCESS, api.CloseMonPrinter());

            StatusAPI closed = new StatusAPI();
            // A never-opened object reads Status as 0 and records ERR_HANDLE in LastError instead
            // of throwing.
            Assert.Equal((ASB)0, closed.Status);
            Assert.Equal(ErrorCode.ERR_HANDLE, closed.LastError);
        }

        [Fact]
        public void LabelModeIsKept()
        {
            StatusAPI api = Open("SLP-mode");
            Assert.Equal(PrintSmartLabelMode.MODE_MARK, api.LabelMode);
            api.LabelMode = PrintSmartLabelMode.MODE_GAP;
            Assert.Equal(PrintSmartLabelMode.MODE_GAP, api.LabelMode);

            // A property setter cannot return a code, so an undefined mode is reported through
            // LastError as ERR_PARAM and MODE_GAP stays set.
            api.LabelMode = (PrintSmartLabelMode)7;
            Assert.Equal(ErrorCode.ERR_PARAM, api.LastError);
            Assert.Equal(PrintSmartLabelMode.MODE_GAP, api.LabelMode);
            api.CloseMonPrinter();
        }

        [Fact]
        public void LockExcludesOtherObjects()
        {
            StatusAPI first = Open("SLP-lock");
            StatusAPI second = Open("SLP-lock");
            Assert.Equal(ErrorCode.SUCCESS, first.LockPrinter(100));
            Assert.Equal(ErrorCode.ERR_TIMEOUT, second.LockPrinter(100));
            // Only the object holding the lock may release it; the other gets ERR_PARAM, and once
            // the first unlocks, the second can lock.
            Assert.Equal(ErrorCode.ERR_PARAM, second.UnlockPrinter());
            Assert.Equal(ErrorCode.SUCCESS, first.UnlockPrinter());
            Assert.Equal(ErrorCode.SUCCESS, second.LockPrinter(100));
            first.CloseMonPrinter();
            second.CloseMonPrinter();
        }
    }
}
