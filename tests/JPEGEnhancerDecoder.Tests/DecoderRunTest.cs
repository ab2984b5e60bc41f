/*
 * Runs the built decoder on two encoded files in a temporary folder and checks the files it
 * leaves. The stubs folder is put first on PATH, so programs the decoder launches by name are
 * looked up there first. The test then compares the decoded table with a stored one and reads the
 * size and component count of each JPEG produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class DecoderRunTest
{
    [Fact]
    public void EachFileBecomesItsTableAndItsJpeg()
    {
        string root = AppContext.BaseDirectory;
        // Climbs from the test binaries to the folder that holds stubs.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root);
        string data = Path.Combine(root, "tests", "data");
        string work = Directory.CreateTempSubdirectory().FullName;
        // One input sits in a subfolder and one at the top, so both kinds of relative path are
        // passed.
        File.Copy(Path.Combine(data, "colour.enh"), Path.Combine(Directory.CreateDirectory(Path.Combine(work, "in")).FullName, "colour.enh"));
        File.Copy(Path.Combine(data, "gray.enh"), Path.Combine(work, "gray.enh"));

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
        start.ArgumentList.Add(Path.Combine(root, "src", "JPEGEnhancerDecoder", "bin", "Debug", "net10.0", "JPEGEnhancerDecoder.dll"));
        start.ArgumentList.Add("in/colour.enh");
        start.ArgumentList.Add("gray.enh");
        start.Environment["PATH"] = Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using (Process program = Process.Start(start))
        {
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
        }

        // Only the table of gray.enh, the last argument, is compared.
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "gray.table")), File.ReadAllBytes(Path.Combine(work, "DecodedEnhancedJPG")));
        string output = Path.Combine(work, "OutPutUnzippedPatokaExtension");
        Assert.Equal((16, 8, 3), WidthHeightComponents(Path.Combine(output, "colourUnzipped.jpg")));
        Assert.Equal((16, 16, 1), WidthHeightComponents(Path.Combine(output, "grayUnzipped.jpg")));
    }

    /// <summary>
    /// Read from the JPEG's SOF0 header, found by stepping over the segments before it.
    /// </summary>
    static (int, int, int) WidthHeightComponents(string jpeg)
    {
        byte[] bytes = File.ReadAllBytes(jpeg);
        int i = 2;
        // From just after the FF D8 start marker, each segment is FF, its marker byte and a
        // big-endian length that counts itself but not the marker.
        while (bytes[i + 1] != 0xC0)
            i += 2 + (bytes[i + 2] << 8 | bytes[i + 3]);
        // In SOF0 the precision byte follows the length, then height, width and the component
        // count.
        return (bytes[i + 7] << 8 | bytes[i + 8], bytes[i + 5] << 8 | bytes[i + 6], bytes[i + 9]);
    }
}
