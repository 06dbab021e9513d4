using BitMiracle.LibTiff.Classic;
using System;
using System.IO;

/// <summary>
/// Returns (-1, -1) for non-TIFF extensions and (0, 0) components for missing tags.
/// </summary>
public static class TiffResolutionHandler

{

    /// <summary>

    /// Validates if the provided file is a valid TIFF file.

    /// </summary>

    /// <param name="filePath">The path to the TIFF file.</param>

    /// <returns>True if valid, otherwise false.</returns>

    private static bool ValidateTiffFile(string filePath)

    {

        // Check the file extension for a quick validation

        string extension = Path.GetExtension(filePath).ToLower();

        if (extension != ".tif" && extension != ".tiff")

            return false;



        return true;

    }


    /// <summary>

    /// Loads the pixel resolution (X and Y) from a TIFF file.

    /// </summary>

    /// <param name="filePath">The path to the TIFF file.</param>

    /// <returns>A tuple with X and Y pixel sizes. Returns (-1, -1) if invalid.</returns>

    /// <exception cref="InvalidOperationException">Thrown if the TIFF file is corrupt or unreadable.</exception>

    public static (float X, float Y) Load(string filePath)

    {
        // Only the extension is checked; content errors surface from Tiff.Open or later reads.
        if (ValidateTiffFile(filePath))       // Validate the file first

        {
            using (Tiff tiffImage = Tiff.Open(filePath, "r"))
            {
                // Tiff.Open returns null rather than throwing when it cannot open the file.
                if (tiffImage == null)

                    throw new InvalidOperationException("Failed to open TIFF file.");

                // Read the resolution tags

                FieldValue[] xResolution = tiffImage.GetField(TiffTag.XRESOLUTION); // Tag 282

                // Values are dots per resolution unit, not pixel sizes; the ResolutionUnit tag is
                // not read here.
                FieldValue[] yResolution = tiffImage.GetField(TiffTag.YRESOLUTION); // Tag 283

                // Parse resolution values or default to 0 if missing

                float xResValue = xResolution != null ? xResolution[0].ToFloat() : 0f;

                // A missing tag gives 0, so callers must not divide by the result unchecked.
                float yResValue = yResolution != null ? yResolution[0].ToFloat() : 0f;

                return (xResValue, yResValue);

            }
        }
        else

        {

            // Return an invalid marker if file isn't a TIFF

            return (-1, -1);

        }

    }

}
