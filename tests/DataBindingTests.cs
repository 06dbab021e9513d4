/*
 * Tests for the DataBindingImagePipeline view model: appending image paths, selecting by index,
 * and the events this raises. The Loaded helper subscribes before the first append, so it captures
 * the selection that append makes. Each SelectedImageChanged is recorded as the sender's
 * SelectedImage at that moment, so a test can compare the whole sequence of selections.
 */
using System;
using System.Collections.Generic;
using Databinding;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class DataBindingTests
    {
        private static readonly string[] Paths = { "/data/a.tif", "/data/b.tif", "/data/c.tif" };

        private static DataBindingImagePipeline Loaded(List<string> changes)
        {
            var vm = new DataBindingImagePipeline();
            vm.SelectedImageChanged += (s, e) => changes.Add(((DataBindingImagePipeline)s).SelectedImage);
            vm.AppendImages(Paths);
            return vm;
        }

        [Fact]
        public void AppendImages_AddsUniquePathsAndSelectsTheFirst()
        {
            var changes = new List<string>();
            DataBindingImagePipeline vm = Loaded(changes);

            // Index is already 0 before the first append, yet the first image is selected and announced.
            Assert.Equal(Paths, vm.Images);
            Assert.Equal(0, vm.Index);
            Assert.Equal(Paths[0], vm.SelectedImage);
            Assert.Equal(new[] { Paths[0] }, changes);

            // Selecting index 2 records c. The append then skips the repeated b, adds d, and
            // resets Index to 0, which records a again. That gives the sequence a, c, a.
            vm.Index = 2;
            var notified = new List<string>();
            vm.PropertyChanged += (s, e) => notified.Add(e.PropertyName);
            vm.AppendImages(new[] { Paths[1], "/data/d.tif" });
            // The list shows the file names, refreshed on every append.
            Assert.Contains(nameof(vm.ShortenedFileNames), notified);
            Assert.Equal(new[] { "a.tif", "b.tif", "c.tif", "d.tif" }, vm.ShortenedFileNames);
            Assert.Equal(new[] { Paths[0], Paths[1], Paths[2], "/data/d.tif" }, vm.Images);
            // MaxIndex is the last valid index: four images give 3.
            Assert.Equal(3, vm.MaxIndex);
            Assert.Equal(0, vm.Index);
            Assert.Equal(new[] { Paths[0], Paths[2], Paths[0] }, changes);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(3)]
        public void Index_OutsideTheListIsRefused(int index)
        {
            var changes = new List<string>();
            DataBindingImagePipeline vm = Loaded(changes);
            vm.Index = 1;
            changes.Clear();

            // Both -1 and 3 fall outside three items. The setter ignores them, keeps index 1, and
            // raises no event.
            vm.Index = index;

            Assert.Equal(1, vm.Index);
            Assert.Equal(Paths[1], vm.SelectedImage);
            Assert.Empty(changes);
        }

        [Fact]
        public void AppendImages_EmptyListSelectsNothing()
        {
            var vm = new DataBindingImagePipeline();
            bool raised = false;
            vm.SelectedImageChanged += (s, e) => raised = true;

            // An empty append leaves Index at 0 but SelectedImage null, and raises no event.
            vm.AppendImages(new string[0]);

            Assert.Equal(0, vm.Index);
            Assert.Null(vm.SelectedImage);
            Assert.False(raised);
        }
    }
}
