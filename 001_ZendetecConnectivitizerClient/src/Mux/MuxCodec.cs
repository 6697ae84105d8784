namespace Zendetec.Connectivitizer.Client.Mux;

/// <summary>
/// The frame layout: version (1 byte), type (1), flags (16-bit), stream id (32-bit), length (32-bit),
/// all big endian, followed by the payload of data frames. For window updates the length is the
/// credit granted, for pings the opaque value, for GoAway the code.
/// </summary>
internal static class MuxCodec
{
    public const byte Version = 0;
    public const int HeaderSize = 12;
    /// <summary>The largest data payload a peer may send in one frame (256 KiB).</summary>
    public const int MaxFramePayload = 262144;

    public const byte FrameData = 0;
    public const byte FrameWindowUpdate = 1;
    public const byte FramePing = 2;
    public const byte FrameGoAway = 3;

    public const uint CodeGoAwayNormal = 0;
}
