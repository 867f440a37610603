/*
 * Holds QR encoder settings. L, M, Q and H carry the standard's two-bit format codes, hence their
 * order, and the modes are the standard's one-bit indicators.
 */
namespace QRCode4CS
{
    public enum QRErrorCorrectLevel
    {
        L = 1,
        M = 0,
        Q = 3,
        H = 2
    }

    public enum QRMaskPattern
    {
        PATTERN000 = 0,
        PATTERN001 = 1,
        PATTERN010 = 2,
        PATTERN011 = 3,
        PATTERN100 = 4,
        PATTERN101 = 5,
        PATTERN110 = 6,
        PATTERN111 = 7,
    }

    public enum QRMode
    {
        MODE_NUMBER = 1 << 0,
        MODE_ALPHA_NUM = 1 << 1,
        MODE_8BIT_BYTE = 1 << 2,
        MODE_KANJI = 1 << 3
    }
}
