using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using IxveNo.Controls;
using Xunit;

// The VideoCapture tests' child processes exiting while the first form opens its X display can make
// that fail, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    ///   The real ContentWindow on a shown form, on a 120 x 80 picture that the test makes.
    /// </summary>
    public class ContentWindowTests : IDisposable
    {
        private readonly Form form = new Form { Width = 800, Height = 600 };
        private readonly Panel parent = new Panel { Size = new Size(700, 500) };
        private readonly ContentWindow content = new ContentWindow();
        private readonly string picture = SavePicture(120, 80);

        private static string SavePicture(int width, int height)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var bitmap = new Bitmap(width, height))
                bitmap.Save(path, ImageFormat.Png);
            return path;
        }

        public ContentWindowTests()
        {
            parent.Controls.Add(content);
            form.Controls.Add(parent);
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Dispose();
            File.Delete(picture);
        }

        [Fact]
        public void HostsContentFromFileAtItsSizeUntilFinalized()
        {
            content.ContentFile = picture;
            Assert.True(content.Visible);
            Assert.Equal(new Size(120, 80), content.Size);
            Control window = content.Controls[0];
            Assert.Single(content.Controls);

            content.ContentFile = picture;
            Assert.Same(window, Assert.Single(content.Controls));

            string other = SavePicture(60, 40);
            content.ContentFile = other;
            File.Delete(other);
            Assert.True(window.IsDisposed);
            window = (Control) Assert.Single(content.Controls);
            Assert.Equal(new Size(60, 40), content.Size);

            MethodInfo finalize = typeof(ContentWindow).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance);
            finalize.Invoke(content, null);
            finalize.Invoke(content, null);
            Assert.True(window.IsDisposed);
            Assert.Empty(content.Controls);
            Assert.Null(content.ContentFile);
        }

        [Fact]
        public void MissingFileOrSmallerParentKeepsTheCurrentSize()
        {
            Size before = content.Size;
            content.ContentFile = "/no-such-picture.png";
            Assert.True(content.Visible);
            Assert.Empty(content.Controls);
            Assert.Equal(before, content.Size);

            parent.Width = 100;
            content.ContentFile = picture;
            Assert.Equal(new Size(before.Width, 80), content.Size);
        }

        [Fact]
        public void FollowsResizingToTheSizeTheContentReportsUntilDisposed()
        {
            content.ContentFile = picture;
            content.Size = new Size(50, 60);
            Assert.Equal(new Size(120, 80), content.Size);
            Assert.Equal(new Size(120, 80), content.Controls[0].Size);

            form.Dispose();
            Assert.Null(content.ContentFile);
        }
    }
}
