using System;

namespace ALVIRIO.SDK.SlpRt
{
    #region ---[Result and status]---

    /// <summary>
    /// Result of a library call. Errors are negative; the native open also answers a positive handle.
    /// </summary>
    public enum ErrorCode : int
    {
        /// <summary>Success.</summary>
        SUCCESS = 0,
        /// <summary>The open type is not supported.</summary>
        ERR_TYPE = -1,
        /// <summary>The object is already open, or the printer could not be opened.</summary>
        ERR_OPENED = -2,
        /// <summary>No such printer.</summary>
        ERR_NO_PRINTER = -3,
        /// <summary>The handle is unknown or closed.</summary>
        ERR_HANDLE = -4,
        /// <summary>The call timed out.</summary>
        ERR_TIMEOUT = -5,
        /// <summary>A parameter is invalid.</summary>
        ERR_PARAM = -6,
        /// <summary>The printer does not support the request.</summary>
        ERR_NOT_SUPPORT = -7,
        /// <summary>The printer is off line.</summary>
        ERR_OFFLINE = -8,
        /// <summary>A file or data was not found.</summary>
        ERR_NOT_FOUND = -9,
        /// <summary>The call was aborted.</summary>
        ERR_ABORT = -10,
    }

    /// <summary>
    /// Automatic status back (ASB) bits of a printer.
    /// </summary>
    [Flags]
    public enum ASB : uint
    {
        /// <summary>The printer does not respond.</summary>
        ASB_NO_RESPONSE = 0x00000001,
        /// <summary>The last print succeeded.</summary>
        ASB_PRINT_SUCCESS = 0x00000002,
        /// <summary>A cash drawer was kicked.</summary>
        ASB_DRAWER_KICK = 0x00000004,
        /// <summary>The printer is off line.</summary>
        ASB_OFF_LINE = 0x00000008,
    }

    /// <summary>
    /// Asynchronous status callback handed to the native layer.
    /// </summary>
    /// <param name="status">Status information flag.</param>
    /// <returns>Always 0.</returns>
    internal delegate int FncCbStatus(uint status);

    #endregion ---[Result and status]---

    #region ---[Identifiers]---

    /// <summary>
    /// Open type of a printer.
    /// </summary>
    public enum OpenType
    {
        /// <summary>A printer.</summary>
        TYPE_PRINTER = 1,
    }

    /// <summary>
    /// Smart label detection mode.
    /// </summary>
    public enum PrintSmartLabelMode
    {
        /// <summary>Black mark detection.</summary>
        MODE_MARK = 0,
        /// <summary>Gap detection.</summary>
        MODE_GAP = 1,
    }

    /// <summary>
    /// Usage counter id.
    /// </summary>
    public enum CounterIndex
    {
        /// <summary>Printed labels.</summary>
        LABEL = 1,
        /// <summary>Fed lines.</summary>
        FEED = 2,
        /// <summary>Cuts.</summary>
        CUT = 3,
        /// <summary>Drawer kicks.</summary>
        DRAWER = 4,
    }

    /// <summary>
    /// Printer capability id.
    /// </summary>
    public enum PrinterId
    {
        /// <summary>Maker name.</summary>
        MAKER = 1,
        /// <summary>Model name.</summary>
        MODEL = 2,
    }

    /// <summary>
    /// Cash drawer id.
    /// </summary>
    public enum Drawer
    {
        /// <summary>Drawer 1.</summary>
        DRAWER_1 = 1,
        /// <summary>Drawer 2.</summary>
        DRAWER_2 = 2,
    }

    /// <summary>
    /// Drawer kick pulse width.
    /// </summary>
    public enum Pulse
    {
        /// <summary>100 ms.</summary>
        PULSE_100 = 1,
        /// <summary>200 ms.</summary>
        PULSE_200 = 2,
    }

    /// <summary>
    /// Feature of ControlFeature.
    /// </summary>
    public enum Feature
    {
        /// <summary>Feed lines.</summary>
        FEED = 1,
        /// <summary>Cut the paper.</summary>
        CUT = 2,
    }

    /// <summary>
    /// Property id of GetProperty and SetProperty.
    /// </summary>
    public enum PropertyId
    {
        /// <summary>Print speed.</summary>
        PRINT_SPEED = 1,
        /// <summary>Print density.</summary>
        PRINT_DENSITY = 2,
    }

    #endregion ---[Identifiers]---
}
