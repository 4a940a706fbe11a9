/*
 * Runs one smart label job end to end: it opens a status monitor on the named printer, prints each
 * status change, opens drawer 1, loads label.txt from the program folder, fills map 1 with text
 * and map 2 with a barcode, then prints, reads the label counter and closes. Only the open result
 * decides the exit code; every later result is printed and the run goes on.
 */
using System;
using System.IO;
using ALVIRIO.SDK.SlpRt;

namespace ALVIRIO.SDK.SlpRt.Examples
{
    /// <summary>
    /// Opens a printer, follows its status, opens drawer 1 and prints one smart label.
    /// Usage: LabelPrint [printer] [text] [barcode]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "SLP650";
            string text = args.Length > 1 ? args[1] : "Sample label";
            string barcode = args.Length > 2 ? args[2] : "B123456C33445566";

            StatusAPI api = new StatusAPI();
            // The handler is added before SetStatusBack because, as DeviceTests shows,
            // SetStatusBack answers ERR_PARAM while no handler is subscribed.
            api.StatusCallback += status => Console.WriteLine("StatusCallback: " + status);
            ErrorCode err = api.OpenMonPrinter(OpenType.TYPE_PRINTER, name);
            Console.WriteLine("OpenMonPrinter(" + name + "): " + err);
            if (ErrorCode.SUCCESS != err) { return 1; }

            Console.WriteLine("SetStatusBack: " + api.SetStatusBack());
            Console.WriteLine("Status: " + api.Status);
            Console.WriteLine("OpenDrawer: " + api.OpenDrawer(Drawer.DRAWER_1, Pulse.PULSE_100));
            Console.WriteLine("SelectSmartLabelFile: " + api.SelectSmartLabelFile(Path.Combine(AppContext.BaseDirectory, "label.txt")));
            Console.WriteLine("ReplaceSmartLabelTextData: " + api.ReplaceSmartLabelTextData(1, text));
            Console.WriteLine("ReplaceSmartLabelBarcodeData: " + api.ReplaceSmartLabelBarcodeData(2, barcode));
            Console.WriteLine("PrintSmartLabelImageData: " + api.PrintSmartLabelImageData(1000, 0));
            // Passing false reads the count since the last counter reset, not the running total.
            err = api.GetCounter(CounterIndex.LABEL, false, out int labels);
            Console.WriteLine("GetCounter(LABEL): " + err + ", " + labels);
            Console.WriteLine("CloseMonPrinter: " + api.CloseMonPrinter());
            return 0;
        }
    }
}
