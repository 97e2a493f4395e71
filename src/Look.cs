/*
 * Shared look for the forms: sizes scaled by the screen's DPI, a fixed palette, a base font, a
 * drawn application icon and status mark, and small control factories. Scale is read once when the
 * class is first used, and every size helper multiplies by it. Setup turns off Windows Forms' own
 * autoscaling so that sizes are not scaled a second time. Draw renders the icon at eight times its
 * size and shrinks it; IconOf and the tray build on that.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalnoZo
{
    /// <summary>
    /// Font, colours and sizes.
    ///
    /// Every size here is in pixels at 100% (96 dpi) and is multiplied by the monitor's real factor,
    /// and every caption is a button that grows to fit its letters.
    /// </summary>
    internal static class Look
    {
        /// <summary>
        /// This is read once from the screen's device context, so 144 dpi gives 1.5 for the life of
        /// the process, even if a window moves to another monitor.
        /// </summary>
        static readonly float Scale = ReadScale();

        static float ReadScale()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
        }

        /// <summary>n px at 100% -> px on this monitor</summary>
        public static int P(int n) { return (int)Math.Round(n * Scale); }
        /// <summary>
        /// Math.Round rounds halves to even, so at 150% Pad(8, 3, 8, 3) becomes 12, 4, 12, 4,
        /// because 4.5 rounds to 4.
        /// </summary>
        public static Padding Pad(int l, int t, int r, int b) { return new Padding(P(l), P(t), P(r), P(b)); }
        public static Padding Pad(int n) { return new Padding(P(n)); }
        public static Size Sz(int w, int h) { return new Size(P(w), P(h)); }

        public static readonly Color Teal = Color.FromArgb(57, 118, 127);    // #39767F, the service's
        public static readonly Color Red = Color.FromArgb(198, 40, 40);      // #C62828
        public static readonly Color Green = Color.FromArgb(46, 160, 90);    // #2EA05A
        public static readonly Color Amber = Color.FromArgb(230, 138, 0);    // #E68A00
        public static readonly Color AmberText = Color.FromArgb(154, 91, 0); // #9A5B00, readable on white
        public static readonly Color AmberPale = Color.FromArgb(255, 243, 223);
        public static readonly Color Pale = Color.FromArgb(253, 236, 234);   // #FDECEA, the service's
        public static readonly Color Calm = Color.FromArgb(230, 250, 246);   // #E6FAF6, the service's

        public static readonly Font Base = new Font("Segoe UI", 9f);

        /// <summary>
        /// The icon drawn at eight times its size and then shrunk, for smooth edges.
        /// </summary>
        public static Bitmap Draw(int n, Color back)
        {
            // All sizes are fractions of the 8x side s: corner arc diameter, stroke width, ring
            // radius, centre slightly below the middle, and chevron half-width. For n = 32, s =
            // 256, the corner diameter is about 112.6, the stroke about 30.7 and the ring radius
            // about 74.2.
            float s = n * 8f, rr = s * 0.44f, lw = s * 0.12f, cr = s * 0.29f, cx = s * 0.5f, cy = s * 0.56f, ch = s * 0.13f;
            Bitmap small = new Bitmap(n, n);
            using (Bitmap big = new Bitmap(n * 8, n * 8))
            {
                using (Graphics g = Graphics.FromImage(big))
                using (Graphics gs = Graphics.FromImage(small))
                using (SolidBrush bg = new SolidBrush(back))
                using (Pen ring = new Pen(Color.White, lw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (Pen line = new Pen(back.R > 150 ? Color.White : Color.FromArgb(212, 206, 200), lw) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (GraphicsPath sq = new GraphicsPath())
                using (ImageAttributes ia = new ImageAttributes())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Four quarter arcs, one per corner; CloseFigure supplies the straight edges
                    // between them.
                    sq.AddArc(0f, 0f, rr, rr, 180f, 90f);
                    sq.AddArc(s - rr, 0f, rr, rr, 270f, 90f);
                    sq.AddArc(s - rr, s - rr, rr, rr, 0f, 90f);
                    sq.AddArc(0f, s - rr, rr, rr, 90f, 90f);
                    sq.CloseFigure();
                    g.FillPath(bg, sq);
                    // GDI+ angles run clockwise from the x axis, so a 256° sweep from -38° ends at
                    // 218°, leaving the gap at the top where the arrow's shaft enters.
                    g.DrawArc(ring, cx - cr, cy - cr, 2f * cr, 2f * cr, -38f, 256f);
                    // The shaft and the chevron together form a downward arrow whose tip ends
                    // inside the ring.
                    g.DrawLine(line, cx, s * 0.13f, cx, s * 0.6f);
                    g.DrawLines(line, new[] { new PointF(cx - ch, s * 0.48f), new PointF(cx, s * 0.61f), new PointF(cx + ch, s * 0.48f) });

                    gs.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    gs.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // TileFlipXY mirrors edge pixels when sampling, so shrinking does not blend in
                    // transparent pixels from outside the image and leave a faint rim.
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    gs.DrawImage(big, new Rectangle(0, 0, n, n), 0, 0, n * 8, n * 8, GraphicsUnit.Pixel, ia);
                }
            }
            // The caller owns the returned bitmap and disposes it.
            return small;
        }

        /// <summary>
        /// The mark uses only r's width as its size, so it is drawn to fit a square. Red shows an
        /// exclamation mark, paused shows two bars, and otherwise there is a plain green dot.
        /// Smoothing is reset afterwards so the caller's drawing is unaffected.
        /// </summary>
        public static void Mark(Graphics g, RectangleF r, bool red, bool paused)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = r.Width, x = r.X, y = r.Y;
            using (SolidBrush c = new SolidBrush(red ? Red : paused ? Amber : Green)) g.FillEllipse(c, r);
            if (red)
            {
                g.FillRectangle(Brushes.White, x + s * 0.43f, y + s * 0.20f, s * 0.14f, s * 0.36f);
                g.FillEllipse(Brushes.White, x + s * 0.42f, y + s * 0.65f, s * 0.16f, s * 0.16f);
            }
            else if (paused)
            {
                g.FillRectangle(Brushes.White, x + s * 0.30f, y + s * 0.26f, s * 0.14f, s * 0.48f);
                g.FillRectangle(Brushes.White, x + s * 0.56f, y + s * 0.26f, s * 0.14f, s * 0.48f);
            }
            g.SmoothingMode = SmoothingMode.Default;
        }

        public static Icon IconOf(Color back)
        {
            // The icon is 32 px at 100%, so 48 px at 150%.
            using (Bitmap flat = Draw(P(32), back)) return Icon.FromHandle(flat.GetHicon());
        }

        // ---------- controls ----------

        public static Button Button(string text, EventHandler click)
        {
            // GrowAndShrink sizes the button to its text, so long captions are not cut off.
            Button b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = Pad(8, 3, 8, 3), Margin = Pad(0, 0, 6, 0), UseVisualStyleBackColor = true };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// With AutoScaleMode.None, Windows Forms does not scale the form a second time on top of
        /// P.
        /// </summary>
        public static void Setup(Form f, int w, int h) { f.AutoScaleMode = AutoScaleMode.None; f.Font = Base; f.ClientSize = Sz(w, h); }

        /// <summary>The licence text in a read-only box.</summary>
        public static Control LicenseBox()
        {
            RichTextBox box = new RichTextBox
            {
                ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, TabStop = false,
                DetectUrls = true, ScrollBars = RichTextBoxScrollBars.Vertical, Text = AppInfo.LicenseText()
            };
            // Links open through the shell, and a failure to open one is ignored.
            box.LinkClicked += delegate(object s, LinkClickedEventArgs e) { try { Process.Start(e.LinkText); } catch { } };
            return box;
        }

        /// <summary>The licence as a .txt file.</summary>
        public static void SaveLicense(IWin32Window owner) { SaveText(owner, "JalnoZo - споразумение.txt", AppInfo.LicenseText()); }

        public static void SaveText(IWin32Window owner, string name, string text)
        {
            using (SaveFileDialog d = new SaveFileDialog { FileName = name, Filter = "Текстов файл|*.txt", OverwritePrompt = true })
            {
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                // The encoding writes a byte-order mark, so editors read the Cyrillic text
                // correctly.
                try { System.IO.File.WriteAllText(d.FileName, text, new System.Text.UTF8Encoding(true)); }
                catch (Exception ex) { MessageBox.Show(owner, "Файлът не можа да се запише: " + ex.Message + " Изберете друга папка.", AppInfo.Name); }
            }
        }

        /// <summary>A wizard's button bar.</summary>
        public static FlowLayoutPanel Bar(params Control[] c)
        {
            // Bar fills its cell and wraps if the buttons do not fit.
            FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Pad(0, 4, 0, 8) };
            p.Controls.AddRange(c);
            return p;
        }

        /// <summary>A button bar that hugs its own right edge.</summary>
        public static FlowLayoutPanel RightBar(params Control[] c)
        {
            // RightBar is anchored right and does not wrap, so its buttons stay on one line
            // against the right edge.
            FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false };
            p.Controls.AddRange(c);
            return p;
        }

    }
}
