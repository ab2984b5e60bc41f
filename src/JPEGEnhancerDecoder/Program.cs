using System;
using System.IO;

namespace JPEGEnhancerDecoder
{
    internal class Program
    {
        private const string folder = "OutPutUnzippedPatokaExtension";
        
        private static void Main(string[] args) {
            if (!Directory.Exists(folder)) {
                Directory.CreateDirectory(folder);
            }
            ProcessFileByArgs(args);
        }

        private static void ProcessFileByArgs(string[] args) {
            foreach (var file in args) {
                JustRunDecoder(file, folder);
                Console.WriteLine();
            }
        }

        private static void JustRunDecoder(string enhancedJPG, string outputFolder) {
            // Steps must run in this order: the whole file is loaded, then headers, then the
            // packed sections are consumed sequentially from the same stream position.
            using (var decoder = new JPEGEnhancer.DCTCoeffDecoder(enhancedJPG, outputFolder)) {
                decoder.ReadMergedDCAndACFromFileToMs();
                decoder.ReadHeaders();
                decoder.ReadBinaryAndDecodePPMOfEnhancedDCandACToMemoryStream();
                decoder.DecodeDCAndACBinaryData();
                decoder.WriteDCAndACToFile("DecodedEnhancedJPG");
                
                // Takes the file name after the last backslash or slash and drops its last 4 characters;
                // e.g. "dir\\img.jpg" gives lastSeparator=3, Substring(4, 11-5-3=3) → "img", so the
                // stored name is expected to end with a 4-character extension.
                int lastSeparator = enhancedJPG.LastIndexOfAny(new[] { '\\', '/' });
                decoder.CreateJPGFromTable(enhancedJPG.Substring(lastSeparator + 1, enhancedJPG.Length - 5 - lastSeparator) + "Unzipped.jpg");
            }
        }
    }
}
