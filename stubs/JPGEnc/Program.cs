// Stand-in for JPGEnc.exe, the external encoder that JPEGEnhancerDecoder launches and that can't be
// had here. It writes the quantized coefficients of the table as a baseline JPEG, through
// BitMiracle.LibJpeg.NET. Arguments: [1] output path, [2] width, [3] height, [4] components,
// [5] quality, [7] the table (per block an int16 DC, then 63 int16 AC in zigzag order); the others
// are not read.
using System;
using System.IO;
using BitMiracle.LibJpeg.Classic;

class Program
{
    static readonly int[] ZigzagToNatural = {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };

    static void Main(string[] args)
    {
        string outputPath = args[1].Replace('\\', Path.DirectorySeparatorChar);
        int width = int.Parse(args[2]), height = int.Parse(args[3]);
        int components = int.Parse(args[4]), quality = int.Parse(args[5]);
        byte[] table = File.ReadAllBytes(args[7]);

        var source = new jpeg_decompress_struct();
        source.jpeg_stdio_src(new MemoryStream(BlankJpeg(width, height, components, quality)));
        source.jpeg_read_header(true);
        jvirt_array<JBLOCK>[] coefficients = source.jpeg_read_coefficients();

        int blocksWide = (width + 7) / 8, blocksHigh = (height + 7) / 8;
        for (int component = 0; component < components; component++)
        {
            for (int row = 0; row < blocksHigh; row++)
            {
                JBLOCK[] blocks = coefficients[component].Access(row, 1)[0];
                for (int column = 0; column < blocksWide; column++)
                {
                    int offset = ((component * blocksHigh + row) * blocksWide + column) * 128;
                    for (int i = 0; i < 64; i++)
                        blocks[column][ZigzagToNatural[i]] = BitConverter.ToInt16(table, offset + 2 * i);
                }
            }
        }

        using (var output = new FileStream(outputPath, FileMode.Create))
        {
            var destination = new jpeg_compress_struct();
            source.jpeg_copy_critical_parameters(destination);
            destination.jpeg_stdio_dest(output);
            destination.jpeg_write_coefficients(coefficients);
            destination.jpeg_finish_compress();
        }
        source.jpeg_finish_decompress();
    }

    /// <summary>
    /// A blank baseline JPEG of that size, components and quality, with no subsampling: its
    /// quantization tables and coefficient arrays are the ones the table is written into.
    /// </summary>
    static byte[] BlankJpeg(int width, int height, int components, int quality)
    {
        var blank = new jpeg_compress_struct();
        var memory = new MemoryStream();
        blank.jpeg_stdio_dest(memory);
        blank.Image_width = width;
        blank.Image_height = height;
        blank.Input_components = components;
        blank.In_color_space = components == 3 ? J_COLOR_SPACE.JCS_RGB : J_COLOR_SPACE.JCS_GRAYSCALE;
        blank.jpeg_set_defaults();
        blank.jpeg_set_quality(quality, true);
        foreach (jpeg_component_info info in blank.Component_info)
        {
            info.H_samp_factor = 1;
            info.V_samp_factor = 1;
        }

        blank.jpeg_start_compress(true);
        byte[][] row = { new byte[width * components] };
        for (int y = 0; y < height; y++)
            blank.jpeg_write_scanlines(row, 1);
        blank.jpeg_finish_compress();
        return memory.ToArray();
    }
}
