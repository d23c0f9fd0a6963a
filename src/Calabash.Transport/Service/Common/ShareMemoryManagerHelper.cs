/*
 * Reads and writes a 4-byte block through a memory-mapped file named by key in the temp directory,
 * creating the file if it is missing.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Calabash.Transport.Service.Common
{
    internal static class ShareMemoryManagerHelper
    {
        public const int BUFFE_SIZE = 4;
        /// <summary>
        /// The mapping from the last Write stays open here until the next Write disposes it.
        /// </summary>
        private static MemoryMappedFile mmf;

        public static byte[] Read(string key)
        {
            byte[] data = new byte[BUFFE_SIZE];
            using (MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), key), FileMode.OpenOrCreate, null, BUFFE_SIZE))
            {
                using (MemoryMappedViewStream vs = mmf.CreateViewStream())
                {
                    // Each Read opens and disposes its own mapping.
                    vs.Read(data, 0, data.Length);
                }
            }
            return data;
        }

        public static void Write(string key, byte[] data)
        {
            if (mmf != null)
            {
                mmf.Dispose();
                mmf = null;
            }
            mmf = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), key), FileMode.OpenOrCreate, null, BUFFE_SIZE);
            using (MemoryMappedViewStream vs = mmf.CreateViewStream())
            {
                BinaryWriter writer = new BinaryWriter(vs);
                // BinaryWriter writes the bytes raw, with no length prefix, starting at offset 0.
                writer.Write(data);
            }
        }
    }
}
