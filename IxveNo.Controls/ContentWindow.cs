/*
 * Wraps a native content window, created and sized by Ex from a file path, inside a WinForms user
 * control. Setting ContentFile frees any previous native window, asks Ex to create a new one for
 * this control and its parent, then lets Ex size it. The Resize handler repeats that sizing
 * whenever the control changes size. The native handle kept in _contentWindow is freed by
 * ReleaseContent, which the setter, Dispose and the finalizer all call.
 */
#region

using System.Drawing;
using System.Windows.Forms;
using Ainet;
using Ex = Ainet.Ex;

#endregion

namespace IxveNo.Controls
{
    /// <summary>
    ///   Hosts a native content window loaded from a file.
    /// </summary>
    public class ContentWindow : UserControl
    {
        #region Initialization

        /// <summary>
        ///   Initializes a new empty <see cref="ContentWindow" />.
        /// </summary>
        public ContentWindow()
        {
            InitializeComponent();
        }

        #endregion

        /// <summary>
        /// Frees the native window even when Dispose is never called.
        /// </summary>
        ~ContentWindow()
        {
            ReleaseContent();
        }

        private string _contentFile;

        public string ContentFile
        {
            set
            {
                // A null path means nothing is loaded, which is also the state right after
                // ReleaseContent; outside design mode the control is hidden before loading.
                if (_contentFile == null)
                {
                    //needs initialization!
                    if (DesignMode)
                        return; //not in design mode!
                    Visible = false;
                    ReleaseContent();
                }

                // Checked before ReleaseContent clears the path, so setting the same path again
                // keeps the current window; setting null on an empty control returns with it
                // hidden.
                if (_contentFile == value)
                    return; //same file 

                SuspendLayout();


                // The window of the previous file is freed before the new one is loaded.
                ReleaseContent();
                _contentFile = value;
                UpdateContent();


                Visible = true;
                ResumeLayout(true);
            }
            get { return _contentFile; }
        }

        private void ContentWindow_Load(object sender, System.EventArgs e)
        {
            // The designer shows the placeholder background image; at run time the control stays
            // hidden with no image until a file is set.
            if (DesignMode)
            {
                Visible = true;
                return;
            }
            Visible = false;
            BackgroundImage = null;
        }

        private System.IntPtr _contentWindow = System.IntPtr.Zero;

        private void UpdateContent()
        {
            int width = Width, height = Height;
            // Ex may change width and height, but they are not applied here; the Resize handler
            // call below applies the size Ex asks for.
            _contentWindow = Ex.InitializeContentWindow(this, _contentFile, Parent, ref width, ref height);
            ContentWindow_Resize(this, null);
        }

        private void ReleaseContent()
        {
            // The path is cleared on every release, so the setter treats the control as unloaded
            // afterwards.
            _contentFile = null;
            if (_contentWindow == System.IntPtr.Zero)
                return;
            Ex.FreeContentWindow(_contentWindow);
            _contentWindow = System.IntPtr.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseContent();
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ContentWindow_Resize(object sender, System.EventArgs e)
        {
            if (_contentWindow == System.IntPtr.Zero)
                return;
            int width = Width, height = Height;
            // Ex reports the wanted size through the ref values; a dimension larger than the
            // parent falls back to the current one, e.g. parent 300 wide and Ex asking 400 keeps
            // Width unchanged.
            Ex.UpdateContentWindow(_contentWindow, this, ref width, ref height);
            if (Parent != null)
            {
                if (width > Parent.Width)
                    width = Width;
                if (height > Parent.Height)
                    height = Height;
            }
            Width = width;
            Height = height;
        }

        #region Component Designer generated Code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof (ContentWindow));
            SuspendLayout();
            //
            // ContentWindow
            //
            AutoScaleDimensions = new SizeF(6, 13);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = SystemColors.Control;
            BackgroundImage = ((System.Drawing.Image) (resources.GetObject("$this.BackgroundImage")));
            DoubleBuffered = true;
            Name = "ContentWindow";
            Size = new System.Drawing.Size(339, 74);
            Load += ContentWindow_Load;
            Resize += ContentWindow_Resize;
            ResumeLayout(false);
        }

        #endregion
    }
}
