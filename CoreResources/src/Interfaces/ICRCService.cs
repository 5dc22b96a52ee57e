/*
 * Contract for computing 16-bit and 32-bit checksums over a byte array.
 */
using System;

namespace CoreResources.Interfaces
{
    public interface ICRCService
    {
        int ComputeCRC16(byte[] data);
        UInt32 ComputeCRC32(byte[] data);
    }
}
