using System;
using System.Windows.Forms;
using IxveNo.Controls;

namespace Example
{
    /// <summary>
    ///   Shows the file given as the first argument in a ContentWindow.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var form = new Form { Text = "ContentWindow example", Width = 800, Height = 600 };
            var content = new ContentWindow();
            form.Controls.Add(content);
            // The control hides itself when it is first shown, so the content is set after that.
            form.Shown += (sender, e) => content.ContentFile = args[0];
            Application.Run(form);
        }
    }
}
