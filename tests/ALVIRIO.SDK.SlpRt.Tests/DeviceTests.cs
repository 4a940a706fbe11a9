/*
 * Drives StatusAPI against printers opened through PrinterTests.Open, each test with its own
 * printer name. The tests pin how results come back: byte buffers passed by ref end up the length
 * of the answer, string overloads return text, calls on a closed object answer ERR_HANDLE, and
 * unknown ids answer ERR_NOT_SUPPORT or ERR_PARAM. Counter wraps GetCounter so that a failed read
 * fails the test instead of yielding a stray value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ALVIRIO.SDK.SlpRt.Tests
{
    /// <summary>
    /// Device control through StatusAPI.
    /// </summary>
    public class DeviceTests
    {
        private static StatusAPI Open(string name)
        {
            return PrinterTests.Open(name);
        }

        /// <summary>
        /// total true reads the count kept across ResetCounter, false the count since the last
        /// reset, as CounterResetKeepsTheTotal checks.
        /// </summary>
        private static int Counter(StatusAPI api, CounterIndex index, bool total)
        {
            Assert.Equal(ErrorCode.SUCCESS, api.GetCounter(index, total, out int value));
            return value;
        }

        [Fact]
        public void DirectIOAnswersTheBytesSent()
        {
            StatusAPI api = Open("SLP-io");
            byte[] cmd = { 0x02, (byte)'A', (byte)'B' };
            byte[] data = new byte[16];
            // data starts at 16 bytes yet compares equal to the 3-byte command, so the ref
            // overload hands back an array the length of the answer.
            Assert.Equal(ErrorCode.SUCCESS, api.DirectIOEx(cmd, ref data, 1000, true, 0));
            Assert.Equal(cmd, data);
            // The text overload answers "_AB" for 0x02, 'A', 'B', so the leading 0x02 does not
            // come back as itself.
            Assert.Equal(ErrorCode.SUCCESS, api.DirectIOEx(cmd, out string text, 1000, 0));
            Assert.Equal("_AB", text);
            Assert.Equal(ErrorCode.SUCCESS, api.DirectIOEx(cmd, 1000));
            api.CloseMonPrinter();
            // Once closed, the same call answers ERR_HANDLE rather than throwing.
            Assert.Equal(ErrorCode.ERR_HANDLE, api.DirectIOEx(cmd, 1000));
        }

        [Fact]
        public void NamedCommandAnswersTheModel()
        {
            StatusAPI api = Open("SLP-cmd");
            Assert.Equal(ErrorCode.SUCCESS, api.DirectSendRead("MODEL", "", out string model, 1000));
            // The MODEL command answers the name the printer was opened with.
            Assert.Equal("SLP-cmd", model);
            byte[] data = new byte[32];
            Assert.Equal(ErrorCode.SUCCESS, api.DirectSendRead("MODEL", "", ref data, 1000, true));
            Assert.Equal(Encoding.ASCII.GetBytes("SLP-cmd"), data);
            // A command name the printer does not know answers ERR_NOT_SUPPORT.
            Assert.Equal(ErrorCode.ERR_NOT_SUPPORT, api.DirectSendRead("UNKNOWN", "", 1000));
            api.CloseMonPrinter();
        }

        [Fact]
        public void ResetClearsTheDrawerKick()
        {
            StatusAPI api = Open("SLP-reset");
            api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100);
            Assert.Equal(ErrorCode.SUCCESS, api.ResetPrinter());
            // Masking with ASB_DRAWER_KICK checks only that bit, so other bits left after the
            // reset do not matter here.
            Assert.Equal((ASB)0, api.Status & ASB.ASB_DRAWER_KICK);
            api.CloseMonPrinter();
        }

        [Fact]
        public void PowerOffTakesThePrinterOffLine()
        {
            StatusAPI api = Open("SLP-off");
            Assert.Equal(ErrorCode.SUCCESS, api.PowerOff());
            Assert.True(api.Status.HasFlag(ASB.ASB_OFF_LINE));
            // Once off line, a drawer kick is refused with ERR_OFFLINE.
            Assert.Equal(ErrorCode.ERR_OFFLINE, api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100));
            api.CloseMonPrinter();
        }

        [Fact]
        public void StatusCallbackFollowsTheStatus()
        {
            StatusAPI api = Open("SLP-callback");
            // With no handler subscribed, SetStatusBack is refused with ERR_PARAM.
            Assert.Equal(ErrorCode.ERR_PARAM, api.SetStatusBack());
            List<ASB> seen = new List<ASB>();
            StatusAPI.StatusCallbackHandler record = status => seen.Add(status);
            api.StatusCallback += record;
            Assert.Equal(ErrorCode.SUCCESS, api.SetStatusBack());
            // SetStatusBack reports the current status straight away, here 0, so seen holds one
            // entry before any event.
            Assert.Equal(new[] { (ASB)0 }, seen);
            api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100);
            Assert.Equal(new[] { (ASB)0, ASB.ASB_DRAWER_KICK }, seen);
            Assert.Equal(ErrorCode.SUCCESS, api.CancelStatusBack());
            api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100);
            // After CancelStatusBack the next kick adds nothing, leaving the two entries already
            // seen.
            Assert.Equal(2, seen.Count);
            // The last subscriber may leave while the printer reports a status.
            Assert.Equal(ErrorCode.SUCCESS, api.SetStatusBack());
            bool done = false;
            // The background loop removes and re-adds the only handler while 5000 drawer kicks
            // raise status reports, so a report may find no handler; the test passes as long as
            // neither side throws, since Wait rethrows any exception of the loop.
            Task leaving = Task.Run(() =>
            {
                while (!done) { api.StatusCallback -= record; api.StatusCallback += record; }
            });
            for (int i = 0; i < 5000; i++) { api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100); }
            done = true;
            leaving.Wait();
            api.CloseMonPrinter();
        }

        [Fact]
        public void CounterResetKeepsTheTotal()
        {
            StatusAPI api = Open("SLP-counter");
            api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100);
            api.OpenDrawer(Drawer.DRAWER_2, Pulse.PULSE_200);
            // Kicks on two different drawers both add to the single DRAWER counter.
            Assert.Equal(2, Counter(api, CounterIndex.DRAWER, false));
            Assert.Equal(ErrorCode.SUCCESS, api.ResetCounter(CounterIndex.DRAWER));
            Assert.Equal(0, Counter(api, CounterIndex.DRAWER, false));
            // Resetting clears only the current count; the total still holds 2.
            Assert.Equal(2, Counter(api, CounterIndex.DRAWER, true));

            api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100);
            // The byte overload reads the total when 0x80 is added to the counter id, 0x84 here: 2
            // before the reset plus this kick gives 3.
            Assert.Equal(ErrorCode.SUCCESS, api.GetCounter((byte)(0x80 + CounterIndex.DRAWER), out int total));
            Assert.Equal(3, total);
            Assert.Equal(ErrorCode.SUCCESS, api.ResetCounter((byte)CounterIndex.DRAWER));
            Assert.Equal(ErrorCode.SUCCESS, api.GetCounter((byte)CounterIndex.DRAWER, out int value));
            Assert.Equal(0, value);
            api.CloseMonPrinter();
        }

        [Fact]
        public void CapabilitiesNameThePrinter()
        {
            StatusAPI api = Open("SLP-cap");
            Assert.Equal(ErrorCode.SUCCESS, api.GetType(out byte typeId, out byte font, out byte exrom, out byte special));
            Assert.Equal(new byte[] { 0x65, 0x01, 0x02, 0x03 }, new[] { typeId, font, exrom, special });
            Assert.Equal(ErrorCode.SUCCESS, api.GetPrnCapability(PrinterId.MODEL, out string model));
            Assert.Equal("SLP-cap", model);
            // The byte[] overload answers the model as its 7 ASCII bytes with nothing added after
            // them.
            Assert.Equal(ErrorCode.SUCCESS, api.GetPrnCapability(PrinterId.MODEL, out byte[] bytes));
            Assert.Equal(Encoding.ASCII.GetBytes("SLP-cap"), bytes);
            // An id outside PrinterId answers ERR_NOT_SUPPORT.
            Assert.Equal(ErrorCode.ERR_NOT_SUPPORT, api.GetPrnCapability((PrinterId)9, out string none));
            api.CloseMonPrinter();
        }

        [Fact]
        public void DrawerKickShowsInTheStatus()
        {
            StatusAPI api = Open("SLP-drawer");
            Assert.Equal(ErrorCode.SUCCESS, api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100));
            Assert.True(api.Status.HasFlag(ASB.ASB_DRAWER_KICK));
            // An undefined drawer id is refused with ERR_PARAM, not ERR_NOT_SUPPORT.
            Assert.Equal(ErrorCode.ERR_PARAM, api.OpenDrawer((Drawer)9, Pulse.PULSE_100));
            api.CloseMonPrinter();
        }

        [Fact]
        public void FeedCountsItsLines()
        {
            StatusAPI api = Open("SLP-feature");
            // Reading the count first keeps the check independent of the starting value: feeding 3
            // lines must add exactly 3.
            int before = Counter(api, CounterIndex.FEED, false);
            Assert.Equal(ErrorCode.SUCCESS, api.ControlFeature(Feature.FEED, 3, 0));
            Assert.Equal(before + 3, Counter(api, CounterIndex.FEED, false));
            Assert.Equal(ErrorCode.ERR_NOT_SUPPORT, api.ControlFeature((Feature)9, 0, 0));
            api.CloseMonPrinter();
        }

        [Fact]
        public void SettingsFileSetsAProperty()
        {
            StatusAPI api = Open("SLP-settings");
            // speed.txt from the test output folder sets PRINT_SPEED, which then reads back as 9.
            Assert.Equal(ErrorCode.SUCCESS, api.SendDataFile(Path.Combine(AppContext.BaseDirectory, "Data", "speed.txt")));
            byte[] data = new byte[4];
            uint size = 4;
            // devmode is passed as IntPtr.Zero, and size 4 matches the buffer that holds one
            // Int32.
            Assert.Equal(ErrorCode.SUCCESS, api.GetProperty(IntPtr.Zero, PropertyId.PRINT_SPEED, data, ref size));
            Assert.Equal(9, BitConverter.ToInt32(data, 0));
            // A path with no file behind it answers ERR_NOT_FOUND.
            Assert.Equal(ErrorCode.ERR_NOT_FOUND, api.SendDataFile(Path.Combine(AppContext.BaseDirectory, "missing.txt")));
            api.CloseMonPrinter();
        }

        [Fact]
        public void PropertyIsReadAsSet()
        {
            StatusAPI api = Open("SLP-property");
            uint size = 0;
            // A null buffer with size 0 only asks for the size, which comes back as 4.
            Assert.Equal(ErrorCode.SUCCESS, api.GetProperty(IntPtr.Zero, PropertyId.PRINT_DENSITY, null, ref size));
            Assert.Equal(4u, size);
            byte[] set = { 7, 1, 0, 0 };
            Assert.Equal(ErrorCode.SUCCESS, api.SetProperty(IntPtr.Zero, PropertyId.PRINT_DENSITY, set, 4));
            byte[] data = new byte[4];
            Assert.Equal(ErrorCode.SUCCESS, api.GetProperty(IntPtr.Zero, PropertyId.PRINT_DENSITY, data, ref size));
            Assert.Equal(set, data);
            // With size 4 from the query, a 2-byte buffer is refused with ERR_PARAM both for
            // reading and for writing.
            Assert.Equal(ErrorCode.ERR_PARAM, api.GetProperty(IntPtr.Zero, PropertyId.PRINT_DENSITY, new byte[2], ref size));
            Assert.Equal(ErrorCode.ERR_PARAM, api.SetProperty(IntPtr.Zero, PropertyId.PRINT_DENSITY, new byte[2], 4));
            api.CloseMonPrinter();
        }
    }
}
