using System.IO;

namespace JPEGEnhancer
{
    static class JPEGReader
    {
        /// <summary>
        /// Copies the file into ms one byte at a time and leaves ms at position 0.
        /// </summary>
        public static void ReadFileToMSBy1Byte(string path, MemoryStream ms)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                int currentByte;
                while ((currentByte = fs.ReadByte()) != -1)
                {
                    ms.WriteByte((byte)currentByte);
                }
            }
            ms.Position = 0;
        }
    }
}
