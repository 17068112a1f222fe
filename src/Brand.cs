/*
 * Supplies the app's fixed palette, a logo and window icon drawn in code, and a recursive theme
 * for buttons. It also opens the product web page through Explorer and turns launch at Windows
 * sign-in on or off. Startup keeps one value under the current user's Run key, and Enabled only
 * checks whether that value exists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ReelTray
{
    public static class Brand
    {
        public static readonly Color Paper = Color.FromArgb(246, 250, 247);
        public static readonly Color Mint = Color.FromArgb(214, 242, 226);
        public static readonly Color Green = Color.FromArgb(22, 128, 84);
        public static readonly Color Ink = Color.FromArgb(24, 38, 31);
        public const string Website = "https://jalsania.app/testeri/?utm_source=video-downloader&utm_medium=desktop&utm_campaign=instrument-gratuit";
        /// <summary>
        /// A plain placeholder drawn in code, a green disc with a play mark, as there is no art file.
        /// </summary>
        public static Image Logo()
        {
            Bitmap b = new Bitmap(64, 64);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush green = new SolidBrush(Green))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(green, 2, 2, 60, 60);
                g.FillPolygon(Brushes.White, new[] { new Point(25, 18), new Point(25, 46), new Point(47, 32) });
            }
            return b;
        }
        public static Icon Icon()
        {
            // The 64-pixel logo is scaled to 32 by 32 and turned into an icon handle, and both
            // bitmaps are disposed on return.
            using (Image logo = Logo())
            using (Bitmap small = new Bitmap(logo, 32, 32))
                return System.Drawing.Icon.FromHandle(small.GetHicon());
        }
        public static void Theme(Control root)
        {
            // The recursion reaches buttons nested at any depth inside panels or group boxes, and
            // other controls keep their look.
            foreach (Control c in root.Controls)
            {
                Button b = c as Button;
                if (b != null) { b.BackColor = Green; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; }
                Theme(c);
            }
        }
        /// <summary>
        /// Explorer opens the address in the default browser, the same way "Deschide folder" opens
        /// a folder.
        /// </summary>
        public static void OpenWebsite(IWin32Window owner)
        {
            // Quoting keeps characters such as & in the query string inside one argument, and the
            // null check covers Process.Start returning no process.
            try { Process.Start("explorer.exe", BaseDownloader.Quote(Website))?.Dispose(); }
            catch (Exception ex) { MessageBox.Show(owner, "Pagina nu a putut fi deschisă: " + ex.Message + "\n" + Website, "JalsaNia Video Downloader", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
    public static class Startup
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "JalsaNia Video Downloader";
        public static bool Enabled
        {
            get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k != null && k.GetValue(Name) != null; }
        }
        public static void Set(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                // Quoting the executable path keeps spaces in it from splitting the command, and
                // --tray is added outside the quotes; with false, DeleteValue does nothing when
                // the value is absent.
                if (on) k.SetValue(Name, BaseDownloader.Quote(Application.ExecutablePath) + " --tray");
                else k.DeleteValue(Name, false);
            }
        }
    }
}
