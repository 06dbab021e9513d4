/*
 * Tests for ImageFileLoader's same-folder listing and TiffResolutionHandler's reading of TIFF
 * resolution tags. Every file is written into a temporary folder. xUnit builds a new instance for
 * each test, so each test gets its own folder, which Dispose removes recursively. Touch writes
 * three placeholder bytes where only the name matters. WriteTiff writes a real 4x2 8-bit grayscale
 * TIFF with LibTiff.Net, with or without resolution tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class FileLoadingTests : IDisposable
    {
        private readonly string _dir;

        public FileLoadingTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "ipp_files_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string Touch(string name)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            return path;
        }

        private string WriteTiff(string name, bool withResolution)
        {
            string path = Path.Combine(_dir, name);
            using (Tiff tif = Tiff.Open(path, "w"))
            {
                tif.SetField(TiffTag.IMAGEWIDTH, 4);
                tif.SetField(TiffTag.IMAGELENGTH, 2);
                tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // Two rows per strip keeps the whole 2-row image in one strip.
                tif.SetField(TiffTag.ROWSPERSTRIP, 2);
                if (withResolution)
                {
                    tif.SetField(TiffTag.XRESOLUTION, 300.0);
                    tif.SetField(TiffTag.YRESOLUTION, 150.0);
                    // The centimetre unit lets a test show that the stored values are returned
                    // without conversion to inches.
                    tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                }
                for (int row = 0; row < 2; row++)
                {
                    // Each scanline is 4 bytes, one per column of the 8-bit single-sample image.
                    tif.WriteScanline(new byte[] { 10, 20, 30, 40 }, row);
                }
            }
            return path;
        }

        [Fact]
        public void LoadImagesInSamePath_ListsOnlySupportedTopLevelFilesSortedIgnoringCase()
        {
            // The extensions .tif, .PNG, .jpeg and .Tiff are accepted regardless of case. A text
            // file, a file without an extension, a .tif.bak file and a file in a subfolder are all
            // left out.
            string a = Touch("a.tif");
            string b = Touch("B.PNG");
            string c = Touch("c.jpeg");
            string d = Touch("D.Tiff");
            Touch("notes.txt");
            Touch("noext");
            Touch("e.tif.bak");
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllBytes(Path.Combine(_dir, "sub", "f.png"), new byte[1]);

            var expected = new List<string> { a, b, c, d };
            // Any file in the folder serves as the starting path; here it is c. Sorting ignores
            // case, so the order is a, B, c, D.
            Assert.Equal(expected, ImageFileLoader.LoadImagesInSamePath(c));
        }

        [Theory]
        [InlineData("", typeof(ArgumentException))]
        [InlineData("missing.tif", typeof(FileNotFoundException))]
        public void LoadImagesInSamePath_RejectsEmptyOrMissingFile(string name, Type expected)
        {
            // The empty name is passed as it is, while "missing.tif" becomes a path in the folder
            // that is never created.
            string path = name == "missing.tif" ? Path.Combine(_dir, "missing.tif") : name;
            Assert.Throws(expected, () => ImageFileLoader.LoadImagesInSamePath(path));
        }

        [Fact]
        public void TiffResolution_ReturnsStoredXAndYTagValuesInTheirOwnUnit()
        {
            // The stored values come back as they are: dots per centimetre here, not converted to inches.
            (float x, float y) = TiffResolutionHandler.Load(WriteTiff("res.TIF", true));
            Assert.Equal(300f, x, 3);
            Assert.Equal(150f, y, 3);
        }

        [Fact]
        public void TiffResolution_MissingTagsGiveZero()
        {
            // A TIFF without resolution tags gives (0, 0), not an error.
            Assert.Equal((0f, 0f), TiffResolutionHandler.Load(WriteTiff("nores.tiff", false)));
        }

        [Fact]
        public void TiffResolution_NonTiffPathGivesMinusOne()
        {
            // This file and the broken one below both hold non-TIFF bytes. The .png one gives (-1,
            // -1) and the .tif one throws, so the -1 result follows from the name, not from
            // reading the content.
            Assert.Equal((-1f, -1f), TiffResolutionHandler.Load(Touch("image.png")));
        }

        [Fact]
        public void TiffResolution_UnreadableTiffThrows()
        {
            string path = Path.Combine(_dir, "broken.tif");
            File.WriteAllText(path, "not a tiff at all");
            Assert.Throws<InvalidOperationException>(() => TiffResolutionHandler.Load(path));
        }
    }
}
