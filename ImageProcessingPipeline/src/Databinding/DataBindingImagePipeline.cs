/*
 * Holds the image list and selection state that a WPF view binds to, raising PropertyChanged from
 * its setters and a separate SelectedImageChanged event when the selection changes. Paths enter
 * through LoadImagesFromImagePath, LoadImages or AppendImages. LoadImages asks the user through a
 * MessageBox whether to append or replace when a list already exists. SelectedImage and Index keep
 * each other in step: setting either updates the other, and Index accepts only values from 0 to
 * MaxIndex. The result size and pixel-size properties are only stored and announced here.
 * ImageTreeNode is a path node with a file name and an observable child list.
 */
using ImageProcessingPipeline;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Databinding
{

    /// <summary>
    /// Name is the last path segment of Path as returned by Path.GetFileName, and Children starts
    /// as an empty collection.
    /// </summary>
    public class ImageTreeNode
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<ImageTreeNode> Children { get; set; }

        public ImageTreeNode(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Children = new System.Collections.ObjectModel.ObservableCollection<ImageTreeNode>();
        }
    }

    /// <summary>
    /// Every public setter except the one on Images compares with the stored value first, so
    /// assigning the same value raises no PropertyChanged.
    /// </summary>
    public class DataBindingImagePipeline : INotifyPropertyChanged
    {
        private string _selectedImage;
        private int _index;
        private System.Collections.ObjectModel.ObservableCollection<string> _images;
        private string _directory;
        private double _globalResize;
        private int _resultImageWidth;
        private int _resultImageHeight;
        private double _resultImageWidthmm;
        private double _resultImageHeightmm;
        private double _resultImageWidthum;
        private double _resultImageHeightum;
        private System.Collections.ObjectModel.ObservableCollection<object> _pipelineItems;
        /// <summary>
        /// A notification fires only when the collection instance is replaced; items added or
        /// removed are reported by the collection's own events.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<object> PipelineItems
        {
            get => _pipelineItems;
            set
            {
                if (_pipelineItems != value)
                {
                    _pipelineItems = value;
                    OnPropertyChanged(nameof(PipelineItems));
                }
            }
        }

        private double _resultImagePixelSizeum;
        private double _resultImagePixelSizeMM;

        /// <summary>
        /// The millimetre, micrometre and pixel result values are independent stored values:
        /// nothing in this class derives one from another, so each changes only when assigned.
        /// </summary>
        public double ResultImageWidthmm
        {
            get { return _resultImageWidthmm; }
            set
            {
                if (_resultImageWidthmm != value)
                {
                    _resultImageWidthmm = value;
                    OnPropertyChanged(nameof(ResultImageWidthmm));
                }
            }
        }

        public double ResultImagePixelSizeum
        {
            get { return _resultImagePixelSizeum; }
            set
            {
                if (_resultImagePixelSizeum != value)
                {
                    _resultImagePixelSizeum = value;
                    OnPropertyChanged(nameof(ResultImagePixelSizeum));
                }
            }
        }
        public double ResultImagePixelSizeMM
        {
            get { return _resultImagePixelSizeMM; }
            set
            {
                if (_resultImagePixelSizeMM != value)
                {
                    _resultImagePixelSizeMM = value;
                    OnPropertyChanged(nameof(ResultImagePixelSizeMM));
                }
            }
        }
        public double ResultImageHeightmm
        {
            get { return _resultImageHeightmm; }
            set
            {
                if (_resultImageHeightmm != value)
                {
                    _resultImageHeightmm = value;
                    OnPropertyChanged(nameof(ResultImageHeightmm));
                }
            }
        }

        public double ResultImageHeightum
        {
            get { return _resultImageHeightum; }
            set
            {
                if (_resultImageHeightum != value)
                {
                    _resultImageHeightum = value;
                    OnPropertyChanged(nameof(ResultImageHeightum));
                }
            }
        }

        public double ResultImageWidthum
        {
            get { return _resultImageWidthum; }
            set
            {
                if (_resultImageWidthum != value)
                {
                    _resultImageWidthum = value;
                    OnPropertyChanged(nameof(ResultImageWidthum));
                }
            }
        }

        public int ResultImageHeight
        {
            get { return _resultImageHeight; }
            set
            {
                if (_resultImageHeight != value)
                {
                    _resultImageHeight = value;
                    OnPropertyChanged(nameof(ResultImageHeight));
                }
            }
        }
        public int ResultImageWidth
        {
            get { return _resultImageWidth; }
            set
            {
                if (_resultImageWidth != value)
                {
                    _resultImageWidth = value;
                    OnPropertyChanged(nameof(ResultImageWidth));
                }
            }
        }

        public double GlobalResize
        {
            get { return _globalResize; }
            set
            {
                if (_globalResize != value)
                {
                    _globalResize = value;
                    OnPropertyChanged(nameof(GlobalResize));
                }
            }
        }

        public string Directory
        {
            get => _directory;
            set
            {
                if (_directory != value)
                {
                    _directory = value;
                    OnPropertyChanged(nameof(Directory));
                }
            }
        }

        /// <summary>
        /// There is no equality guard, so every assignment raises all three names, because
        /// ShortenedFileNames and MaxIndex are computed from the new collection on read; a null
        /// collection makes both of them throw when read.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> Images
        {
            get => _images;
            set
            {
                _images = value;
                OnPropertyChanged(nameof(Images));
                OnPropertyChanged(nameof(ShortenedFileNames));
                OnPropertyChanged(nameof(MaxIndex));
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> ShortenedFileNames
        {
            // Builds a new collection on every read, so it only refreshes through the
            // PropertyChanged raised by the Images setter, LoadImages and AppendImages.
            get => new System.Collections.ObjectModel.ObservableCollection<string>(_images.Select(Path.GetFileName)); // Return only file names
        }

        // Event to notify observers when SelectedImage changes
        public event EventHandler SelectedImageChanged;


        // Track the selected image path for dynamic updates
        public string SelectedImage
        {
            get => _selectedImage;
            set
            {
                if (_selectedImage != value)
                {
                    _selectedImage = value;
                    // The event fires before Index is synced, so SelectedImageChanged handlers
                    // still see the old Index.
                    SelectedImageChanged?.Invoke(this, EventArgs.Empty);
                    // The Index setter writes Images[_index] back to SelectedImage, which equals
                    // the value just stored, so the guard above ends the recursion after one
                    // round. A path not in Images gives IndexOf -1, which the Index range check
                    // rejects, leaving Index unchanged while SelectedImage keeps the new path.
                    Index = Images.IndexOf(SelectedImage);
                    OnPropertyChanged(nameof(SelectedImage));

                    OnPropertyChanged(nameof(SelectedImage));
                }
            }
        }
        public string MainDirectory = "";
        /// <summary>
        /// Returns Count - 1, but 0 for an empty list, so an empty list and a one-image list both
        /// allow only index 0. Example: 4 images give 3.
        /// </summary>
        public int MaxIndex
        {
            get
            {
                if (Images.Count > 0)
                {
                    return Images.Count - 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int MinIndex
        {
            get { return 0; }
        }

        // Track the current index for further reference
        public int Index
        {
            get => _index;
            set
            {
                // Out-of-range values and the current value are ignored without error. Example:
                // with 3 images, Index = 5 or -1 changes nothing. On an empty list only 0 passes,
                // and SelectedImage then becomes null.
                if (_index != value && value >= MinIndex && value <= MaxIndex)
                {
                    _index = value;
                    SelectedImage = Images.Count > 0 ? Images[_index] : null; // Update SelectedImage
                    OnPropertyChanged(nameof(Index));
                    OnPropertyChanged(nameof(SelectedImage)); // Notify that SelectedImage has changed
                }
            }
        }

        public DataBindingImagePipeline()
        {

            // Assigned through the property so _images is not null after construction;
            // ShortenedFileNames and MaxIndex read it with no null check.
            Images = new System.Collections.ObjectModel.ObservableCollection<string>();
        }
        // Method to load images from a path and update Images and SelectedImage
        public void LoadImagesFromImagePath(string imagePath)
        {
            // LoadImages may show a MessageBox; if the user cancels, the list stays as it was but
            // the lines below still run, so SelectedImage becomes imagePath even when it is not in
            // the list, and Index moves only if it is found.
            LoadImages(ImageFileLoader.LoadImagesInSamePath(imagePath));
            SelectedImage = imagePath;
            Index = Images.IndexOf(imagePath);
        }
        public void AppendImages(IEnumerable<string> imagePaths)
        {
            // Append unique images to the Images collection
            foreach (var imagePath in imagePaths)
            {
                // Contains is a linear scan; paths repeated within imagePaths are skipped too,
                // since the first copy has already been added.
                if (!Images.Contains(imagePath)) // Avoid duplicates
                {
                    Images.Add(imagePath);
                }
            }

            // Update SelectedImage to the first image (through SelectedImage, since Index = 0 does
            // nothing when the index already is 0)
            if (Images.Count > 0) SelectedImage = Images[0];
            // MaxIndex and ShortenedFileNames are computed on read and Images.Add raises only
            // CollectionChanged, so both names are announced here by hand.
            OnPropertyChanged(nameof(MaxIndex)); // Notify UI of MaxIndex change
            OnPropertyChanged(nameof(ShortenedFileNames));
        }

        // Main method to load images with confirmation prompt
        public void LoadImages(IEnumerable<string> imagePaths)
        {
            // The prompt appears only when a list already exists; an empty list is filled straight
            // away.
            if (Images.Count > 0)
            {
                // Ask the user if they want to append or replace existing images
                var result = MessageBox.Show(
                    "Do you want to append the new images to the existing set? Selecting 'No' will overwrite the current set.",
                    "Confirm Action",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                // Yes hands the paths to AppendImages, which drops duplicates; No clears and falls
                // through to the replace path; Cancel or closing the box returns with the list
                // untouched.
                if (result == MessageBoxResult.Yes)
                {
                    AppendImages(imagePaths); // Proceed with appending

                    return;
                }
                else if (result == MessageBoxResult.No)
                {

                    Images.Clear();
                }
                else
                {
                    return;

                }
            }
            // Clear existing images before adding new ones
            Images.Clear();

            // Unlike AppendImages, this path adds every entry as given, so duplicates in
            // imagePaths stay in the list.
            foreach (var imagePath in imagePaths)
            {
                Images.Add(imagePath);
            }

            // Selects the first image; an empty result keeps the previous index value.
            if (Images.Count > 0) SelectedImage = Images[0];

            // Notify UI of MaxIndex change
            OnPropertyChanged(nameof(MaxIndex));
            OnPropertyChanged(nameof(ShortenedFileNames));
        }

        /// <summary>
        /// Only the collection's own change event fires: SelectedImage and Index keep their values,
        /// and no MaxIndex or ShortenedFileNames notification is raised.
        /// </summary>
        public void ClearImages()
        {
            Images.Clear();
        }

        // Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers here pass nameof explicitly; CallerMemberName fills the name only when a
        /// property calls this without an argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
