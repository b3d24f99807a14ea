using System.IO;

namespace cemgrGenerator
{
    partial class cemgrGenerator
    {
        /// <summary>
        /// Must hold at least 45056 bytes before GenerateCEmgrDll runs, or the copy loop throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static byte[] CemgrBinaryData;

        public static void GenerateCEmgrDll()
        {
            long i;
            long fileSize = 45056;
            // FileMode.Create overwrites any existing cemgr.dll in the working folder.
            FileStream fileStream = new FileStream("cemgr.dll", FileMode.Create, FileAccess.Write);

            for (i = 0; i < fileSize; i++)
            {
                fileStream.WriteByte(CemgrBinaryData[i]);
            }
            fileStream.Close();

        }

        
    }
}
