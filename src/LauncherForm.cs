/*
 * Runs the borderless launcher window. The constructor reads the --server=, --update-url= and
 * --client= arguments and lays out four skinned buttons, then OnShown starts three async jobs that
 * run side by side: a port probe, the news fetch and, when a client folder was found, an update.
 * OnPaint draws everything itself: the skin, news dates, status text, two progress bars, and each
 * button image chosen from its hover, pressed or enabled state. The fields _busy, _status, _file
 * and _total carry state from the background update to the painter, and worker threads reach them
 * only through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlroTo
{
    // The launcher window: 800x600, no title bar, with the server news box
    // and the round start/cancel buttons at the bottom edge.
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Used when no --server= argument is given; CheckServer probes this host on LoginPort.
        /// </summary>
        private const string DefaultServer = "login.server.example";
        private const string DefaultUpdateUrl = "https://www.server.example/client-updates/";
        private const int LoginPort = 2106;              // login server port

        /// <summary>
        /// Raw command line, kept so Arg can scan it and so RunUpdate can pass it, quoted, to a
        /// restarted launcher.
        /// </summary>
        private readonly string[] _args;
        private readonly string _server;
        private readonly string _updateUrl;
        /// <summary>
        /// Client root without a trailing backslash, or null when the client executable is missing;
        /// null disables Start and Check and skips the update.
        /// </summary>
        private readonly string _clientDir;
        private readonly string _selfPath = Application.ExecutablePath;
        private readonly Skin _skin;
        private readonly List<SkinButton> _buttons = new List<SkinButton>();
        /// <summary>
        /// _hot is the button under the pointer and _pressed the one that got a left press; a click
        /// fires only when both agree on release.
        /// </summary>
        private SkinButton _hot, _pressed;

        private readonly Font _font     = new Font("Tahoma", 11, GraphicsUnit.Pixel);
        private readonly Font _newsFont = new Font("Tahoma", 12, GraphicsUnit.Pixel);
        private readonly Font _titleFont = new Font("Georgia", 13, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _headingFont = new Font("Georgia", 18, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>
        /// True while RunUpdate runs; it blocks Start, Check and Enter so the client is not
        /// launched or updated again mid-update.
        /// </summary>
        private bool _busy;
        private string _status = "";
        private string _serverState = "Checking server...";
        private Color _serverColor = DimColor;
        private string _news = "";                       // plain-text fallback when no posts parse
        private List<NewsPost> _newsPosts = new List<NewsPost>();
        private readonly List<LinkLabel> _newsLinks = new List<LinkLabel>();    // one per post, URL-backed
        /// <summary>
        /// Fractions for the file and total bars; DrawBar clamps them to 0..1, so values outside
        /// that range draw empty or full.
        /// </summary>
        private double _file, _total;

        public LauncherForm(string[] args)
        {
            _args = args;
            // Arg returns the text after the prefix, so --server=host gives host; a bare --server=
            // yields an empty string, not the default.
            _server = Arg("--server=") ?? DefaultServer;
            _updateUrl = Arg("--update-url=") ?? DefaultUpdateUrl;
            if (!_updateUrl.EndsWith("/")) _updateUrl += "/";

            // Without --client= the launcher's own folder is used; GetFullPath resolves relative
            // paths and TrimEnd drops trailing backslashes, e.g. C:\Game\ becomes C:\Game.
            string dir = System.IO.Path.GetFullPath(Arg("--client=") ?? System.IO.Path.GetDirectoryName(_selfPath)).TrimEnd('\\');
            // The folder counts as a client only if system\L2.exe exists inside it; otherwise
            // _clientDir stays null.
            _clientDir = System.IO.File.Exists(System.IO.Path.Combine(dir, "system", "L2.exe")) ? dir : null;

            _skin = Skin.Load();

            Text = "Example Server";
            FormBorderStyle = FormBorderStyle.None;      // no title bar, like retail
            ClientSize = new Size(800, 600);
            // All layout uses fixed pixel rectangles that match the skin art, so automatic scaling
            // is turned off to keep art and hit areas aligned.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The form is filled with the key color, which TransparencyKey then makes see-through.
            BackColor = Skin.Key;
            TransparencyKey = Skin.Key;                  // corner art keeps the shape transparent
            DoubleBuffered = true;
            // If extraction throws, the form keeps no icon of its own and OnPaint skips drawing
            // it.
            try { Icon = Icon.ExtractAssociatedIcon(_selfPath); } catch { }

            // The predicate is re-evaluated on every paint, hover and click, so Start and Check
            // grey out as soon as _busy changes.
            Func<bool> playable = () => !_busy && _clientDir != null;
            // Close and Cancel both close the window and are always enabled.
            AddButton(764, 6, _skin.Close, () => true, () => Close());
            AddButton(660, 518, _skin.Start, playable, Play);
            AddButton(546, 518, _skin.Check, playable, () => RunUpdate());
            AddButton(546, 554, _skin.Cancel, () => true, () => Close());
        }

        /// <summary>
        /// Hit testing covers exactly the Normal image's rectangle at (x, y).
        /// </summary>
        private void AddButton(int x, int y, ButtonImages images, Func<bool> enabled, Action click)
        {
            _buttons.Add(new SkinButton
            {
                Bounds = new Rectangle(x, y, images.Normal.Size.Width, images.Normal.Size.Height),
                Images = images, Enabled = enabled, Click = click,
            });
        }

        /// <summary>
        /// The first argument starting with the prefix wins, compared case-insensitively; later
        /// duplicates are ignored, and null means no match.
        /// </summary>
        private string Arg(string prefix)
        {
            foreach (string a in _args)
                if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(prefix.Length);
            return null;
        }

        /// <summary>
        /// OnMouseDown uses these two together to let the user drag the borderless window by its
        /// top strip.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.Style |= 0x000A0000; return cp; }  // minimize box + system menu for the taskbar
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Passes the launcher's .old path to Updater.TryDelete at startup, before any update
            // can run.
            Updater.TryDelete(_selfPath + ".old");
            // CheckServer, LoadNews and RunUpdate are async void and not awaited, so the probe,
            // news fetch and update run concurrently.
            CheckServer();
            LoadNews();
            // With no client folder no update runs, and both bars stay at zero.
            if (_clientDir == null) SetStatus("Put this launcher in your L2 High Five client folder, next to the system folder.", 0, 0);
            else RunUpdate();
        }

        // ---- drawing ----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImageUnscaled(_skin.Background, 0, 0);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (Icon != null) g.DrawIcon(Icon, new Rectangle(14, 8, 20, 20));

            DrawText(g, "Example Server", _titleFont, TitleColor, new Rectangle(42, 8, 220, 24), StringAlignment.Near);
            DrawText(g, "www.server.example", _font, DimColor, new Rectangle(460, 10, 270, 20), StringAlignment.Far);

            // News box: translucent panel, heading, server state on the right, posts below.
            using (SolidBrush panel = new SolidBrush(Color.FromArgb(150, 6, 14, 26))) g.FillRectangle(panel, NewsBox);
            using (Pen border = new Pen(Color.FromArgb(90, 120, 160, 200))) g.DrawRectangle(border, NewsBox);
            DrawText(g, "Server news", _headingFont, TitleColor, new Rectangle(NewsBox.X + 16, NewsBox.Y + 10, 400, 30), StringAlignment.Near);
            DrawText(g, "● " + _serverState, _font, _serverColor,
                     new Rectangle(NewsBox.Right - 216, NewsBox.Y + 18, 200, 16), StringAlignment.Far);
            // With no parsed posts the plain-text _news fills the box; otherwise only dates are
            // painted here, because the titles are LinkLabel controls from ShowNewsLinks on
            // matching 28-pixel rows.
            if (_newsPosts.Count == 0)
                DrawText(g, _news, _newsFont, TextColor, new Rectangle(NewsBox.X + 18, NewsBox.Y + 44, NewsBox.Width - 36, NewsBox.Height - 54), StringAlignment.Near);
            else
                for (int i = 0; i < _newsPosts.Count; i++)
                {
                    DateTime when;
                    // Only an exact yyyy-MM-dd value is reformatted as day, short month and year;
                    // any other format leaves the date cell empty rather than showing raw text.
                    string date = DateTime.TryParseExact(_newsPosts[i].date, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out when)
                        ? when.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "";
                    DrawText(g, date, _font, DimColor, new Rectangle(NewsBox.X + 18, NewsBox.Y + 48 + i * 28, 96, 20), StringAlignment.Near);
                }

            DrawText(g, "L2 High Five", _font, DimColor, new Rectangle(24, 576, 474, 16), StringAlignment.Near);
            DrawText(g, _status, _font, TextColor, StatusText, StringAlignment.Near);
            DrawText(g, "File", _font, DimColor, new Rectangle(24, FileBar.Y - 5, 36, 14), StringAlignment.Near);
            DrawText(g, "Total", _font, DimColor, new Rectangle(24, TotalBar.Y - 5, 36, 14), StringAlignment.Near);
            DrawBar(g, FileBar, _file);
            DrawBar(g, TotalBar, _total);

            foreach (SkinButton b in _buttons)
            {
                Bitmap img;
                // Disabled wins over every other state; Pressed shows only while the pointer is
                // still over the pressed button, so dragging off reverts it to Normal.
                if (!b.Enabled()) img = b.Images.Disabled;
                else if (b == _pressed && b == _hot) img = b.Images.Pressed;
                else if (b == _hot) img = b.Images.Hover;
                else img = b.Images.Normal;
                g.DrawImageUnscaled(img, b.Bounds.Location);
            }
        }

        private static void DrawBar(Graphics g, Rectangle slot, double value)
        {
            // Clamped fill width: a value of 0.5 on the 430-pixel bar gives 215 pixels, and 1.7 is
            // capped at 430.
            int w = (int)(slot.Width * Math.Max(0, Math.Min(1, value)));
            if (w <= 0) return;
            var bar = new Rectangle(slot.X, slot.Y, w, slot.Height);
            // The gradient spans the whole slot rather than the filled part, so the colors stay
            // fixed in place as the bar grows.
            using (LinearGradientBrush fill = new LinearGradientBrush(slot, Color.FromArgb(60, 120, 200), Color.FromArgb(150, 205, 255), LinearGradientMode.Horizontal))
                g.FillRectangle(fill, bar);
        }

        private static void DrawText(Graphics g, string text, Font font, Color color, Rectangle r, StringAlignment align)
        {
            // Text that does not fit the rectangle is cut at a word with an ellipsis instead of
            // spilling over nearby elements.
            using (SolidBrush b = new SolidBrush(color))
            using (StringFormat fmt = new StringFormat { Alignment = align, Trimming = StringTrimming.EllipsisWord })
                g.DrawString(text, font, b, r, fmt);
        }

        // ---- buttons ----

        private static readonly Rectangle TitleBar = new Rectangle(0, 0, 800, 40);
        /// <summary>
        /// Layout rectangles in client pixels for the 800x600 window; the news rows, status line
        /// and progress bars are all placed from these.
        /// </summary>
        private static readonly Rectangle NewsBox = new Rectangle(24, 318, 752, 146);
        private static readonly Rectangle StatusText = new Rectangle(24, 486, 508, 34);
        private static readonly Rectangle FileBar = new Rectangle(68, 532, 430, 5);
        private static readonly Rectangle TotalBar = new Rectangle(68, 552, 430, 5);
        private static readonly Color TextColor = Color.FromArgb(214, 224, 238);
        private static readonly Color DimColor  = Color.FromArgb(150, 170, 196);
        private static readonly Color TitleColor = Color.FromArgb(240, 230, 208);
        private static readonly Color Red = Color.FromArgb(226, 62, 58);
        private static readonly Color Green = Color.FromArgb(110, 210, 120);

        /// <summary>
        /// Returns the first button in insertion order whose rectangle contains p, or null over
        /// empty space.
        /// </summary>
        private SkinButton HitTest(Point p)
        {
            return _buttons.FirstOrDefault(b => b.Bounds.Contains(p));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SkinButton hit = HitTest(e.Location);
            // Repaints only when the hovered button changes, not on every move; a disabled button
            // keeps the default cursor.
            if (hit != _hot) { _hot = hit; Cursor = hit != null && hit.Enabled() ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hot = null; Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            SkinButton hit = HitTest(e.Location);
            // A press on a disabled button records nothing, so releasing it does not click.
            if (hit != null) { _pressed = hit.Enabled() ? hit : null; Invalidate(); }
            else if (TitleBar.Contains(e.Location))                // drag the undecorated window
            {
                // Releasing mouse capture and sending a caption hit makes Windows move the window
                // as if its title bar were being dragged.
                ReleaseCapture();
                SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, new IntPtr(2 /* HTCAPTION */), IntPtr.Zero);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // _pressed is cleared before Click runs, so a handler that closes the form or
            // re-enters finds no stale press.
            SkinButton pressed = _pressed;
            _pressed = null;
            Invalidate();
            // The click fires only when the mouse is released over the same button while it is
            // still enabled; if Start turns disabled mid-press, the press is cancelled.
            if (pressed != null && pressed == HitTest(e.Location) && pressed.Enabled())
                pressed.Click();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            // Enter on a focused news link is left to the link, so it opens the post instead of
            // launching the game.
            if (keyData == Keys.Enter && !(ActiveControl is LinkLabel) && !_busy && _clientDir != null) { Play(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- server news + state ----

        private async void CheckServer()
        {
            bool alive;
            try
            {
                using (var client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(_server, LoginPort);
                    // Online means the connect finished within 4000 ms without faulting; if the
                    // delay wins, the client is disposed with the attempt still pending.
                    alive = await Task.WhenAny(connect, Task.Delay(4000)) == connect && !connect.IsFaulted && client.Connected;
                }
            }
            catch { alive = false; }
            // After the await, execution is back on the UI thread, so the fields and Invalidate
            // are touched directly.
            _serverState = alive ? "Server online" : "Server offline";
            _serverColor = alive ? Green : Red;
            Invalidate();
        }

        private async void LoadNews()
        {
            // A separate Updater is used for news, built from the same URL, client folder and
            // launcher path as the update one.
            var updater = new Updater(_updateUrl, _clientDir, _selfPath);
            // The fetch runs off the UI thread; any failure empties the list so the plain-text
            // fallback is tried.
            try { _newsPosts = await Task.Run(() => updater.FetchNewsPosts()); }
            catch { _newsPosts.Clear(); }
            if (_newsPosts.Count > 0) { ShowNewsLinks(); Invalidate(); return; }

            // Carriage returns are stripped, so CRLF text becomes plain line breaks for
            // DrawString.
            try { _news = (await Task.Run(() => updater.FetchNews())).Replace("\r", "").Trim(); }
            catch { _news = "News is unavailable. Visit www.server.example/news."; }
            Invalidate();
        }

        private void ShowNewsLinks()
        {
            // Links from an earlier call are removed and disposed, so a repeated load does not
            // stack controls.
            foreach (LinkLabel old in _newsLinks) { Controls.Remove(old); old.Dispose(); }
            _newsLinks.Clear();
            for (int i = 0; i < _newsPosts.Count; i++)
            {
                NewsPost post = _newsPosts[i];
                // Each title sits right of its painted date, with row i at NewsBox.Y + 42 + 28·i,
                // so the third post lands at 318 + 42 + 56 = 416; TabIndex follows post order.
                LinkLabel link = new LinkLabel
                {
                    Text = post.title, Font = _newsFont, AutoSize = false, AutoEllipsis = true,
                    Bounds = new Rectangle(NewsBox.X + 120, NewsBox.Y + 42 + i * 28, NewsBox.Width - 138, 26),
                    BackColor = Color.Transparent, LinkColor = TextColor, ActiveLinkColor = Red,
                    VisitedLinkColor = TextColor, TextAlign = ContentAlignment.MiddleLeft,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    AccessibleName = "Read announcement: " + post.title, TabStop = true, TabIndex = i,
                };
                // The handler captures this iteration's post, so each link opens its own id; a
                // browser failure only changes the status text and keeps the bars as they were.
                link.LinkClicked += delegate
                {
                    try { Process.Start("https://www.server.example/news/" + post.id); }
                    catch { SetStatus("Could not open the browser. Visit www.server.example/news.", _file, _total); }
                };
                _newsLinks.Add(link);
                Controls.Add(link);
            }
        }

        // ---- update ----

        private void SetStatus(string text, double file, double total)
        {
            // Every status change triggers a repaint; it must run on the UI thread, which
            // ReportProgress ensures through BeginInvoke.
            _status = text; _file = file; _total = total; Invalidate();
        }

        private async void RunUpdate()
        {
            // Set before the work starts, so Start and Check appear disabled at once.
            _busy = true;
            Invalidate();
            // Progress callbacks arrive on the worker thread and are forwarded through
            // ReportProgress.
            var updater = new Updater(_updateUrl, _clientDir, _selfPath) { Progress = (f, t, m) => ReportProgress(f, t, m) };
            string message;
            // Each exception type is turned into user text; the specific catches come before the
            // general Exception so they take effect.
            try { message = await Task.Run(() => updater.Run()); }
            catch (System.Net.WebException e) { message = "The update server is not responding (" + e.Message.TrimEnd('.') + "). You can still play."; }
            catch (UnauthorizedAccessException) { message = "Can't write to the client folder. Move the client out of Program Files, or run as administrator."; }
            catch (System.IO.IOException e) { message = "Can't update a file: " + e.Message + " Close Lineage II and try again."; }
            catch (Exception e) { message = "Update failed: " + e.Message; }

            if (message == null)                                        // launcher updated itself: hand over
            {
                // Restarts the same executable and wraps each original argument in quotes, so
                // paths containing spaces arrive intact; trailing backslashes are doubled so they
                // don't escape the closing quote.
                Process.Start(_selfPath, string.Join(" ", _args.Select(a => "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"")));
                Close();
                return;
            }
            // The bars keep their last values, so a failed update still shows how far it got.
            _busy = false;
            SetStatus(message, _file, _total);
        }

        private void Play()
        {
            try
            {
                // The display preference is applied before anything starts, and the form closes
                // only after the guard and then the client have started; any exception keeps the
                // launcher open and shows a message box.
                string system = System.IO.Path.Combine(_clientDir, "system");
                ClientDisplayOptions.Apply(system);
                ClientProtection.Start(_clientDir);
                Process.Start(new ProcessStartInfo(System.IO.Path.Combine(system, "L2.exe"), ClientLaunchOptions.ReadArguments()) { WorkingDirectory = system, UseShellExecute = true });
                Close();
            }
            catch (Exception e) { MessageBox.Show(this, "Couldn't start Lineage II: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void ReportProgress(double file, double total, string text)
        {
            // BeginInvoke queues the update without blocking the worker thread, and it needs the
            // window handle to exist.
            BeginInvoke(new Action(() => SetStatus(text, file, total)));
        }
    }
}
