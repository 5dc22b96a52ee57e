/*
 * Converts between 4-bit values and 5-bit codes through two fixed lookup tables, one indexed by
 * each side, with every lookup bounds-checked against its table's length.
 */
namespace DeviceInterfaces.RfidReader
{
    public static class EncodingService
    {
        /// <summary>
        /// 4-bits (16) to 5-bits (32) encoding for Hexadecimal character conversion
        /// </summary>
        public static readonly byte[] Encoded4B5B =
        {
            0x1e, 0x09, 0x14, 0x15,
            0x0a, 0x0b, 0x0e, 0x0f,
            0x12, 0x13, 0x16, 0x17,
            0x1a, 0x1b, 0x1c, 0x1d
        };

        /// <summary>
        /// Indexed by a 5-bit code, so it holds 32 entries.
        /// </summary>
        private static readonly byte[] Decoded4B5B =
        {
            0x13, 0xff, 0xff, 0xff,
            0x12, 0xff, 0xff, 0xff,
            0xff, 0x01, 0x04, 0x05,
            0xff, 0x11, 0x06, 0x07,
            0xff, 0xff, 0x08, 0x09,
            0x02, 0x03, 0x0a, 0x0b,
            0x10, 0xff, 0x0c, 0x0d,
            0x0e, 0x0f, 0x00, 0xff
        };

        public static byte Encode4b5b(byte input)
        {
            if (input < Encoded4B5B.Length)
            {
                return Encoded4B5B[input];
            }
            // Input of 16 or more, e.g. 20, falls outside the table and yields 0xFF.
            return 0xFF;
        }

        public static byte Decode4b5b(byte input)
        {
            if (input < Decoded4B5B.Length)
            {
                return Decoded4B5B[input];
            }
            // Input of 32 or more also yields 0xFF, the same value several table slots hold, so
            // callers get one result for both cases.
            return 0xFF;
        }
    }
}
