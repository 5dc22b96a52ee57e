/*
 * Computes CRC-32 and CRC-16 checksums bit by bit without a lookup table; a null array returns 0.
 */
using CoreResources.Interfaces;
using System;

namespace CoreResources.Services
{
    public class CRCService : ICRCService
    {
        readonly UInt32 CRC32_POLYNOMIAL = 0xEDB88320;
        readonly UInt32 CRC32_PRESET_VALUE = 0xFFFFFFFF;

        readonly int CRC16_POLYNOMIAL = 0x8408;
        readonly int CRC16_PRESET_VALUE = 0xFFFF;

        /// <summary>
        /// Oblicza CRC-32.
        /// </summary>
        /// <param name="data">tablica danych</param>
        /// <returns>CRC32</returns>
        public UInt32 ComputeCRC32(byte[] data)
        {
            if (data == null) return 0;
            UInt32 crc = CRC32_PRESET_VALUE;
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte is folded into the low 8 bits, then the loop below shifts it out least
                // significant bit first.
                crc ^= (data[i] & 0xFFu);
                for (uint j = 8u; j > 0u; j--)
                {
                    // Only when the bit being shifted out is 1 is the polynomial XORed in.
                    if ((crc & 1u) != 0)
                        crc = (crc >> 1) ^ CRC32_POLYNOMIAL;
                    else
                        crc = (crc >> 1);
                }
            }
            // Final inversion; an empty array gives ~0xFFFFFFFF = 0, the same as null.
            crc = ~crc;
            return crc & 0xFFFFFFFF;
        }

        /// <summary>
        /// Oblicza CRC-16.
        /// </summary>
        /// <param name="data">tablica danych</param>
        /// <returns>CRC16</returns>
        public int ComputeCRC16(byte[] data)
        {
            
            if (data == null) return 0;
            int crc = CRC16_PRESET_VALUE;
            for (int i = 0; i < data.Length; i++)
            {
                // crc stays within 0..0xFFFF because every step only XORs 16-bit values or shifts
                // right.
                crc ^= (data[i] & 0xFF);

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (crc >> 1) ^ CRC16_POLYNOMIAL;
                    else
                        crc = crc >> 1;
                }
            }

            // On an int, ~ also sets the upper 16 bits, which the mask clears; an empty array
            // gives ~0xFFFF & 0xFFFF = 0.
            crc = ~crc;
            return crc & 0xFFFF;
        }
    }
}
