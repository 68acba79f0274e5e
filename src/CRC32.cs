/*
 * Computes the reflected CRC-32 from a 256-entry table built once when the type loads; each entry
 * is its index put through eight shift-and-XOR steps.
 */
namespace CRCCOMPUTE
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        public ulong Calculate(byte[] Data)
        {
            // Starting from all ones and inverting at the end gives the standard check value
            // 0xCBF43926 for the ASCII text "123456789".
            uint Crc = 0xFFFFFFFF;
            foreach (byte b in Data)
                Crc = Table[(Crc ^ b) & 0xFF] ^ (Crc >> 8);
            return Crc ^ 0xFFFFFFFF;
        }
    }
}
