/*
 * Prints smart labels through a layout loaded from the test Data folder, filling maps 1 to 3 with
 * text, barcode and bitmap data. A successful print adds one to the LABEL counter and sets
 * ASB_PRINT_SUCCESS, while wrong or missing field data is refused with ERR_PARAM.
 */
using System;
using System.IO;
using Xunit;

namespace ALVIRIO.SDK.SlpRt.Tests
{
    /// <summary>
    /// Smart label printing through StatusAPI.
    /// </summary>
    public class SmartLabelTests
    {
        private static StatusAPI OpenWithLayout(string name)
        {
            StatusAPI api = PrinterTests.Open(name);
            Assert.Equal(ErrorCode.SUCCESS, api.SelectSmartLabelFile(Path.Combine(AppContext.BaseDirectory, "Data", "label.txt")));
            return api;
        }

        [Fact]
        public void PrintsAFilledLabel()
        {
            // A uniquely named temporary file holds a bitmap of just the BM signature and two zero
            // bytes, and is deleted after the printer is closed.
            string bitmap = Path.Combine(Path.GetTempPath(), "slp-label-" + Guid.NewGuid() + ".bmp");
            File.WriteAllBytes(bitmap, new byte[] { (byte)'B', (byte)'M', 0, 0 });
            StatusAPI api = OpenWithLayout("SLP-label");
            Assert.Equal(ErrorCode.SUCCESS, api.ReplaceSmartLabelTextData(1, "Hello"));
            Assert.Equal(ErrorCode.SUCCESS, api.ReplaceSmartLabelBarcodeData(2, "B123456C33445566"));
            Assert.Equal(ErrorCode.SUCCESS, api.ReplaceSmartLabelImageData(3, bitmap));
            Assert.Equal(ErrorCode.SUCCESS, api.GetCounter(CounterIndex.LABEL, false, out int before));
            Assert.Equal(ErrorCode.SUCCESS, api.PrintSmartLabelImageData(1000, 0));
            Assert.Equal(ErrorCode.SUCCESS, api.GetCounter(CounterIndex.LABEL, false, out int after));
            Assert.Equal(before + 1, after);
            Assert.True(api.Status.HasFlag(ASB.ASB_PRINT_SUCCESS));
            api.CloseMonPrinter();
            File.Delete(bitmap);
        }

        [Fact]
        public void RejectsWrongAndMissingFieldData()
        {
            StatusAPI api = OpenWithLayout("SLP-label-errors");
            // Map 2 takes a barcode, so text there is refused, and "123456" is not accepted as
            // barcode data.
            Assert.Equal(ErrorCode.ERR_PARAM, api.ReplaceSmartLabelTextData(2, "Hello"));
            Assert.Equal(ErrorCode.ERR_PARAM, api.ReplaceSmartLabelBarcodeData(2, "123456"));
            Assert.Equal(ErrorCode.SUCCESS, api.ReplaceSmartLabelTextData(1, "Hello"));
            // Printing with only map 1 filled fails with ERR_PARAM, and LastError keeps the same
            // code.
            Assert.Equal(ErrorCode.ERR_PARAM, api.PrintSmartLabelImageData(1000, 0));
            Assert.Equal(ErrorCode.ERR_PARAM, api.LastError);
            api.CloseMonPrinter();
        }
    }
}
