// Stand-in for Ainet.Ex, the native library that renders content loaded from a file into a child
// window (a renderer, not rebuilt here). This one takes the file as an image and shows it in a
// PictureBox, the owner's child window. Only the calls that ContentWindow makes are here.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ainet
{
    public static class Ex
    {
        /// <summary>
        ///   Returns the child window's handle and sets width and height to the image's size, or
        ///   returns IntPtr.Zero and leaves them alone when the file is missing or is no image.
        /// </summary>
        public static IntPtr InitializeContentWindow(Control owner, string file, Control parent, ref int width, ref int height)
        {
            Image image;
            try
            {
                // Mono draws an image read from a file only when it is given a copy.
                using (Image loaded = Image.FromFile(file))
                    image = new Bitmap(loaded);
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
            var child = new PictureBox { Image = image, Size = image.Size };
            owner.Controls.Add(child);
            width = image.Width;
            height = image.Height;
            return child.Handle;
        }

        /// <summary>
        ///   Fits the child window to width x height, then sets them to the size the content wants.
        /// </summary>
        public static void UpdateContentWindow(IntPtr window, Control owner, ref int width, ref int height)
        {
            var child = (PictureBox) Control.FromHandle(window);
            child.Size = new Size(width, height);
            width = child.Image.Width;
            height = child.Image.Height;
        }

        /// <summary>
        ///   Destroys the child window. It is called from a finalizer, off the UI thread, so
        ///   nothing may throw here.
        /// </summary>
        public static void FreeContentWindow(IntPtr window)
        {
            try
            {
                Control child = Control.FromHandle(window);
                if (child == null || child.IsDisposed)
                    return;
                if (child.InvokeRequired)
                    child.BeginInvoke(new MethodInvoker(child.Dispose));
                else
                    child.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
