using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImageProcessingPipeline
{
    /// <summary>
    /// Static helpers that list supported image files in one folder, sorted by full path with case
    /// ignored so stacks keep a stable order.
    /// </summary>
    public static class ImageFileLoader
    {
        /// <summary>
        /// Case-insensitive, so ".TIF" and ".tif" both match; Path.GetExtension returns the dot,
        /// hence the leading dots here.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".gif"
        };

        /// <summary>
        /// Loads files from the same directory as the specified image path, filtered by supported image file types.
        /// </summary>
        /// <param name="imagePath">Full path of the image file.</param>
        /// <returns>List of matching image file paths.</returns>
        public static List<string> LoadImagesInSamePath(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                throw new ArgumentException("The image path cannot be null or empty.", nameof(imagePath));

            if (!File.Exists(imagePath))
                throw new FileNotFoundException("The specified image file does not exist.", imagePath);

            // Returns null for a root path such as "C:\", which the next check rejects.
            string directoryPath = Path.GetDirectoryName(imagePath);
            
            if (directoryPath == null)
                throw new InvalidOperationException("Unable to determine the directory of the image path.");

            // The result includes the file at imagePath itself, and only the top-level folder is
            // listed.
            return Directory.EnumerateFiles(directoryPath)
                .Where(file => SupportedExtensions.Contains(Path.GetExtension(file)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Loads all supported image files from the specified directory.
        /// </summary>
        /// <param name="directoryPath">Path to the directory containing image files.</param>
        /// <returns>List of paths to supported image files.</returns>
        public static List<string> LoadImageFiles(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
                throw new ArgumentException("Directory path cannot be null or empty.", nameof(directoryPath));

            if (!Directory.Exists(directoryPath))
                throw new DirectoryNotFoundException($"The directory '{directoryPath}' does not exist.");

            // Returns an empty list when the folder holds no supported files, rather than
            // throwing.
            return Directory.EnumerateFiles(directoryPath)
                .Where(file => SupportedExtensions.Contains(Path.GetExtension(file)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
