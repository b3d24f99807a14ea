using System;
using System.IO;

namespace cemgrGenerator
{
   internal partial class cemgrGenerator
   {
      // The platform manager library is the cemgr.dll embedded at build time.
      static cemgrGenerator()
      {
         CemgrBinaryData = ReadResource("cemgr.dll", 45056);
      }

      /// <summary>
      /// Reads a resource embedded in this program, padded with zeros to at least minLength bytes.
      /// </summary>
      internal static byte[] ReadResource(string name, int minLength)
      {
         MemoryStream data = new MemoryStream();
         using (Stream resource = typeof(cemgrGenerator).Assembly.GetManifestResourceStream(name))
         {
            resource.CopyTo(data);
         }
         data.SetLength(Math.Max(data.Length, minLength));
         return data.ToArray();
      }
   }
}
