/*
 * Tests how ShapeButton derives its Region and handles toggling. The button's Image or ShapeImage
 * must become a Region covering the drawn square but not the white or transparent areas. Circle
 * must give an ellipse and Rectangle no Region at all. Clearing ShapeImage must fall back to
 * Image. Building inside BeginInit/EndInit must wait for EndInit. Mouse events are raised by
 * calling the protected handlers through reflection. The assembly attribute switches off parallel
 * runs for every test class, including those that change the current directory, settings and open
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalWM.Tests
{
    public class ShapeButtonTests
    {
        // A white 20x20 picture with a black square from (5,5) to (14,14).
        private static Bitmap Square(Color color)
        {
            var bitmap = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.FillRectangle(new SolidBrush(color), 5, 5, 10, 10);
            }
            return bitmap;
        }

        private static void Raise(ShapeButton button, string method)
        {
            // A left click at (10, 10) falls inside the square drawn by Square.
            var args = new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0);
            typeof(ShapeButton).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(button, new object[] { args });
        }

        [Fact]
        public void CustomEffectTracesThePicture()
        {
            var button = new ShapeButton { Image = Square(Color.Black) };

            // Setting Image is expected to size the button to the picture.
            Assert.Equal(new Size(20, 20), button.Size);
            Assert.True(button.Region.IsVisible(10, 10));
            // The fill covers pixels 5 to 14 in each axis, so (5, 14) is its bottom-left corner,
            // while (4, 10) lies just left of it.
            Assert.True(button.Region.IsVisible(5, 14));
            Assert.False(button.Region.IsVisible(4, 10));
            Assert.False(button.Region.IsVisible(1, 1));
        }

        [Fact]
        public void CircleGivesAnEllipseAndRectangleNoRegion()
        {
            var button = new ShapeButton { Size = new Size(40, 40), Effect = ShapeEffect.Circle };
            Assert.True(button.Region.IsVisible(20, 20));
            Assert.False(button.Region.IsVisible(1, 1));

            Region circle = button.Region;
            // The test expects the previous Region to be unusable after the switch, which
            // GetBounds shows by throwing ArgumentException.
            button.Effect = ShapeEffect.Rectangle;
            Assert.Null(button.Region);
            using (var g = Graphics.FromImage(new Bitmap(1, 1)))
            {
                Assert.Throws<ArgumentException>(() => circle.GetBounds(g));
            }
        }

        [Fact]
        public void ClearingShapeImageFallsBackToImageOrNoRegion()
        {
            // The blank ShapeImage is fully transparent, so while it is set it overrides the
            // square in Image and (10, 10) is outside the Region.
            var button = new ShapeButton { Image = Square(Color.Black), ShapeImage = new Bitmap(20, 20) };
            Assert.False(button.Region.IsVisible(10, 10));
            button.ShapeImage = null;
            Assert.True(button.Region.IsVisible(10, 10));
            Assert.False(button.Region.IsVisible(1, 1));

            // With no Image to fall back on, clearing ShapeImage leaves the button without a
            // Region.
            var plain = new ShapeButton { ShapeImage = Square(Color.Black) };
            plain.ShapeImage = null;
            Assert.Null(plain.Region);
        }

        [Fact]
        public void ShapeImageInsideInitBuildsAtEndInit()
        {
            var button = new ShapeButton();
            button.BeginInit();
            button.Size = new Size(20, 20);
            button.ShapeImage = Square(Color.Black);
            // Inside BeginInit, setting ShapeImage is expected not to build a Region yet.
            Assert.Null(button.Region);

            button.EndInit();
            Assert.True(button.Region.IsVisible(10, 10));
            Assert.False(button.Region.IsVisible(1, 1));
        }

        [Fact]
        public void ToggleFlipsOnEachReleaseAndClicks()
        {
            // Different colours make two distinct bitmaps, so Assert.Same can tell the normal and
            // pressed images apart.
            Bitmap normal = Square(Color.Black), down = Square(Color.Red);
            var button = new ShapeButton { ToggleButton = true, Image = normal, MouseDownImage = down };
            var states = new List<bool>();
            int clicks = 0;
            button.PushAction += (sender, e) => states.Add(e.Pushed);
            button.Click += (sender, e) => clicks++;

            Raise(button, "OnMouseDown");
            Assert.Same(down, ((Label)button).Image);
            // In toggle mode the release keeps the pressed image, since the button is now pushed.
            Raise(button, "OnMouseUp");
            Assert.Same(down, ((Label)button).Image);

            Raise(button, "OnMouseDown");
            Raise(button, "OnMouseUp");
            Assert.Same(normal, ((Label)button).Image);

            // Two press and release pairs give PushAction true then false, and one Click each.
            Assert.Equal(new[] { true, false }, states);
            Assert.Equal(2, clicks);
        }
    }
}
