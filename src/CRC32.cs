namespace RocketLeagueReplayManager
{
    /// <summary>
    /// The CRC of a replay header: CRC-32 with polynomial 0x04C11DB7 taken most significant bit
    /// first, the register starting at the complement of the seed and complemented at the end.
    /// </summary>
    public static class CRC32
    {
        private const uint polynomial = 0x04C11DB7;
        private const uint seed = 0xEFCBF201;

        /// <summary>
        /// Only the bytes from offset to offset + length - 1 count.
        /// </summary>
        public static uint CalculateCrc(byte[] data, int offset, int length)
        {
            uint crc = ~seed;

            for (int i = offset; i < offset + length; ++i)
            {
                crc ^= (uint)data[i] << 24;
                for (int bit = 0; bit < 8; ++bit)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ polynomial : crc << 1;
            }

            return ~crc;
        }
    }
}
