/*
 * Shows the Pro dialog: a pitch for the Pro features, and the place where a licence is pasted,
 * opened, dropped, activated or removed. The constructor builds every control. ApplyScale then
 * sets the scale factor, fonts and logo bitmap, and RefreshState reads the licence state through
 * ProGate, switches between the pitch and the licence view, and calls Relayout. Relayout places
 * each control at design coordinates passed through S. Each install or removal goes through
 * Licensing, reports in the note label via Say, and ends with RefreshState so the view follows the
 * files on disk. The static Show uses a named mutex so that a second call brings the open window
 * forward instead of creating another.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvviVia
{
    // SlyPilot - Pro and licence dialog.
    internal sealed class LicenceWindow : Form
    {
        /// <summary>
        /// Data directory handed to every licensing call; the licence and lease paths are derived
        /// from it.
        /// </summary>
        readonly string dir;
        /// <summary>
        /// Taken from ProFeatures.Find: element 1 is used as the feature's name in the title,
        /// element 2 as its benefit text.
        /// </summary>
        readonly string[] feature;                  // null: opened by hand, pitch of the whole of Pro
        readonly KitLook look;
        readonly float dpi = 1f;                    // DPI only, fixed
        float scale = 1f;                           // dpi times the UI size, what ApplyScale uses
        Label status = new Label(), note = new Label(), pl = new Label();
        TextBox paste = new TextBox();
        KitButton buy = new KitButton(), activate = new KitButton(), openFile = new KitButton(),
                  remove = new KitButton(), close = new KitButton();
        LinkLabel linkRefund, linkSupport;
        PictureBox pic;
        Label title, benefit, freeLbl, whatLbl;
        /// <summary>
        /// pitch turns false once a licence is held, which drops the benefit and free-text labels
        /// from Relayout; showBuy decides whether the buy button joins the button row.
        /// </summary>
        bool pitch = true, showBuy = true;
        const int FoxH = 76;                        // the mark's height, before scaling
        /// <summary>
        /// Rebuilt by every ApplyScale at the current scale; null when the resource is missing or
        /// fails to load, and Relayout then lays out the title without the logo column.
        /// </summary>
        Bitmap fox;

        /// <summary>
        /// Converts a design value to device pixels: at 144 DPI (dpi 1.5) and a UI size of 1.2,
        /// scale is 1.8 and S(20) gives 36.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * scale); }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr h, int cmd);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        /// <summary>
        /// A null featureId becomes "" before lookup, so the title, benefit and Close wording all
        /// depend only on whether Find returned a feature.
        /// </summary>
        public LicenceWindow(string dataDir, string featureId, string lookSpec)
        {
            dir = dataDir;
            feature = ProFeatures.Find(featureId ?? "");
            look = KitLook.Parse(lookSpec);

            Text = "SlyPilot — Pro";
            AutoScaleMode = AutoScaleMode.None;      // hand-built at fixed size: sizes scale by hand (S)
            // The screen device context's horizontal DPI over 96: 120 DPI gives 1.25.
            using (Graphics tmp = Graphics.FromHwnd(IntPtr.Zero)) dpi = tmp.DpiX / 96f;
            BackColor = look.Back;
            ForeColor = look.Text;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            pic = new PictureBox { SizeMode = PictureBoxSizeMode.Normal, BackColor = look.Back, Name = "fox",
                Text = "SlyPilot logo", AccessibleName = "SlyPilot logo", AccessibleRole = AccessibleRole.Graphic,
                TabStop = false };
            title = new Label { Text = feature != null ? feature[1] + " is part of SlyPilot Pro" : "SlyPilot Pro",
                ForeColor = look.Strong, AutoSize = true };
            if (feature != null)
                benefit = new Label { Text = feature[2], ForeColor = look.Text };
            freeLbl = new Label { Text = "Pro is a one-time purchase: no subscription, no account, and the licence " +
                                        "is checked on your PC without contacting anyone. The free SlyPilot keeps " +
                                        "working without it.", ForeColor = look.Hint };
            string what = "SlyPilot Pro adds:";
            // One bullet line per entry of ProFeatures.All, showing the name (element 1) and
            // description (element 3); RefreshState later swaps only the heading line.
            foreach (string[] f in ProFeatures.All)
                what += "\r\n   • " + f[1] + ": " + f[3];
            whatLbl = new Label { Text = what, ForeColor = look.Text };

            status.ForeColor = look.Text; status.Name = "status";
            pl.Text = "Already bought it? Paste your licence key (SLY-..., activated online) or your licence text, " +
                      "or open the licence file:";
            pl.ForeColor = look.Text;
            paste.Multiline = true;
            paste.ScrollBars = ScrollBars.Vertical;
            paste.Name = "paste";
            paste.BackColor = look.Field;
            paste.ForeColor = look.Text;
            paste.BorderStyle = BorderStyle.FixedSingle;
            note.ForeColor = look.Hint;
            note.Name = "note";

            linkRefund = new LinkLabel { Text = "Refunds and terms", Name = "link_refund", AutoSize = true };
            linkRefund.LinkClicked += delegate { OpenUrl(Licensing.RefundUrl); };
            linkSupport = new LinkLabel { Text = "Support", Name = "link_support", AutoSize = true };
            linkSupport.LinkClicked += delegate { OpenUrl(Licensing.SupportUrl); };
            foreach (LinkLabel l in new LinkLabel[] { linkRefund, linkSupport })
            {
                l.LinkColor = look.Accent; l.VisitedLinkColor = look.Accent; l.ActiveLinkColor = look.Strong;
                l.BackColor = look.Back;
            }

            Kit(buy, "Buy SlyPilot Pro...", true);
            buy.Name = "buy";
            // The URL is chosen from the button's current text, which RefreshState sets to "Renew
            // updates..." for a licence that does not cover this build, so one button serves both
            // buying and renewing.
            buy.Click += delegate { OpenUrl(buy.Text.StartsWith("Renew") ? Licensing.RenewUrl : Licensing.BuyUrl); };
            Kit(activate, "Activate", false);
            activate.Name = "activate";
            // The pasted text goes in unchanged; DoInstall and Licensing.Install decide whether it
            // is a key, a lease or licence text.
            activate.Click += delegate { DoInstall(paste.Text); };
            Kit(openFile, "Open licence file...", false);
            openFile.Name = "open";
            openFile.Click += delegate { DoOpen(); };
            Kit(remove, "Remove licence", false);
            remove.Name = "remove";
            remove.Click += delegate { DoRemove(); };
            Kit(close, feature != null ? "Not now" : "Close", false);
            close.Name = "close";
            close.Click += delegate { Close(); };

            AcceptButton = buy;                       // Enter buys,
            CancelButton = close;                     // Escape closes
            Controls.Add(pic);
            Controls.Add(title);
            if (benefit != null)
                Controls.Add(benefit);
            Controls.AddRange(new Control[] { freeLbl, whatLbl, status, pl, paste, note, linkRefund, linkSupport,
                buy, activate, openFile, remove, close });

            AllowDrop = true;
            // Only file drops are accepted; anything else shows the no-drop cursor.
            DragEnter += delegate(object s, DragEventArgs e)
            {
                e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
            };
            DragDrop += delegate(object s, DragEventArgs e)
            {
                // Of several dropped files, only the first is installed.
                string[] files = e.Data != null ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
                if (files != null && files.Length > 0)
                    DoInstallFile(files[0]);
            };

            // Must run before RefreshState, because Relayout measures with the scale, fonts and
            // logo that ApplyScale sets.
            ApplyScale(look.UiScale);
            RefreshState();                           // status, button set and final bounds, inside the monitor

            // an enlarged dialog that does not fit the screen falls back to the design size
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // With a UI size above 1, a window taller than the working area under the cursor is
            // rebuilt at 1× (still times DPI) and laid out again; the licence state is not re-read
            // since it has not changed.
            if (look.UiScale > 1f && Height > wa.Height)
            {
                ApplyScale(1f);
                Relayout();
            }
        }

        /// <summary>
        /// Sets a button's caption, its primary styling and the colour set it paints with.
        /// </summary>
        void Kit(KitButton b, string text, bool primary)
        {
            b.Text = text;
            b.Primary = primary;
            b.L = look;
        }

        // the whole dialog in the caller's size: the layout is designed at 1× and then
        // every size goes through S(), with the fonts created at the size they must be
        void ApplyScale(float ui)
        {
            // scale folds DPI and UI size together for pixel sizes; fonts are given in points,
            // which the system already renders at the screen's DPI, so they take only ui.
            scale = dpi * ui;
            Font = new Font("Segoe UI", 9.5f * ui);
            title.Font = new Font("Segoe UI Semibold", 15f * ui);
            paste.Font = new Font("Consolas", 9f * ui);
            // The logo height in pixels: at scale 1.5 it is S(76) = 114.
            fox = FoxBitmap(S(FoxH));
            pic.Image = fox;
            pic.Visible = fox != null;
            // Each button gets the same scale through Px.
            foreach (KitButton b in new KitButton[] { buy, activate, openFile, remove, close })
                b.Px = scale;
        }

        // the layout in the current size (S): the controls, the size of the window and, where
        // that size overflows the screen, a scrollbar down the side
        void Relayout()
        {
            SuspendLayout();
            // y and lx stay in design units throughout and are turned into pixels only where
            // bounds are set; lx is the left edge of the title column.
            int y = 14, lx = 20;
            if (fox != null)
            {
                pic.Bounds = new Rectangle(S(20), S(y), fox.Width, fox.Height);
                // The logo width is turned back into design units: a 90 px logo at scale 1.5 gives
                // lx = 20 + 60 + 16 = 96.
                lx = 20 + (int)Math.Round(fox.Width / scale) + 16;
            }
            // The title wraps in whatever remains of the 540-unit column to the right of the logo.
            title.MaximumSize = new Size(S(540 - lx), 0);
            int th = title.GetPreferredSize(new Size(S(540 - lx), 0)).Height;
            // With a logo, the title is centred on it vertically; Max(0, …) keeps a title taller
            // than the logo from starting above it.
            title.Location = new Point(S(lx), S(y) + (fox != null ? Math.Max(0, (fox.Height - th) / 2) : 0));
            // With a logo the header takes a fixed 88 units (76 for the mark plus 12); without it,
            // the title's own height converted back plus 10.
            y += fox != null ? 88 : (int)Math.Ceiling(th / scale) + 10;

            // The benefit and free-text labels appear only while the dialog is still a pitch.
            if (benefit != null && pitch)
                y = Flow(benefit, y, 6);
            if (pitch)
                y = Flow(freeLbl, y, 8);
            y = Flow(whatLbl, y, 8);
            y = Flow(status, y, 12);
            y = Flow(pl, y, 4);

            // The paste box is 520×78 units; y then moves on 84, leaving a gap of 6.
            paste.Bounds = new Rectangle(S(20), S(y), S(520), S(78));
            y += 84;
            // A note holding text gets at least 22 units of height; an empty note collapses to
            // zero height and leaves only the 6-unit gap.
            if (note.Text != "")
            {
                int nh = note.GetPreferredSize(new Size(S(520), 0)).Height;
                note.Bounds = new Rectangle(S(20), S(y), S(520), Math.Max(S(22), nh));
                y += (int)Math.Ceiling(note.Height / scale) + 6;
            }
            else
            {
                note.Bounds = new Rectangle(S(20), S(y), S(520), 0);
                y += 6;
            }
            linkRefund.Location = new Point(S(20), S(y));
            // The support link follows the refund link's measured width plus a 24-unit gap.
            linkSupport.Location = new Point(S(20) + linkRefund.PreferredWidth + S(24), S(y));
            y += 30;

            int bx = 20;
            // Button width is the measured caption converted back to units plus 36 of padding, at
            // least 110: a caption measuring 120 px at scale 1.5 gives 80 + 36 = 116.
            KitButton[] ps = showBuy ? new KitButton[] { buy, activate, openFile }
                                     : new KitButton[] { activate, openFile };
            foreach (KitButton b in ps)
            {
                int bw = Math.Max(110, (int)Math.Ceiling(TextRenderer.MeasureText(b.Text, Font).Width / scale) + 36);
                b.SetBounds(S(bx), S(y), S(bw), S(34));
                bx += bw + 10;
            }
            y += 44;
            // Remove sits at the left and close at 430, so close's right edge is at 540, matching
            // the 520-wide column that starts at 20.
            remove.SetBounds(S(20), S(y), S(Math.Max(130, (int)Math.Ceiling(TextRenderer.MeasureText(remove.Text, Font).Width / scale) + 36)), S(34));
            close.SetBounds(S(430), S(y), S(110), S(34));
            // Client height in pixels: the bottom row's 34 plus an 18-unit margin.
            int ch = S(y + 34 + 18);

            // content taller than the screen's working area: the window is capped at what
            // the screen has and the rest is reached through a scrollbar
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // When there is no measurable frame yet (difference zero or below), S(40) is used as
            // the frame height.
            int caption = Height - ClientSize.Height;                // title bar and borders
            int maxH = wa.Height - (caption > 0 ? caption : S(40));
            // When the content is taller than fits, AutoScrollMinSize keeps all of it reachable,
            // and the client width grows by the scrollbar width so the scrollbar does not cover
            // the 560-unit content.
            AutoScroll = ch > maxH;
            if (AutoScroll)
                AutoScrollMinSize = new Size(0, ch);
            ClientSize = new Size(S(560) + (AutoScroll ? SystemInformation.VerticalScrollBarWidth : 0),
                Math.Min(ch, maxH));

            // Before the handle exists, CenterScreen does the positioning, so the move-up runs
            // only on later layouts.
            ResumeLayout(true);
            // if the window reaches below the screen, it goes up to where you can see it
            if (IsHandleCreated && Bottom > wa.Bottom)
                Top = Math.Max(wa.Top, wa.Bottom - Height);
        }

        /// <summary>
        /// Lays a label across the 520-unit column at the height it needs when wrapped at that
        /// width, and returns the next y in design units: 45 px at scale 1.5 is 30, so a gap of 8
        /// returns y + 38.
        /// </summary>
        int Flow(Label l, int y, int gap)
        {
            int h = l.GetPreferredSize(new Size(S(520), 0)).Height;
            l.SetBounds(S(20), S(y), S(520), h);
            return y + (int)Math.Ceiling(h / scale) + gap;
        }

        // the mark from the resource, drawn at the height it is shown at now
        static Bitmap FoxBitmap(int h)
        {
            try
            {
                using (System.IO.Stream s = typeof(LicenceWindow).Assembly.GetManifestResourceStream("fox-mark.png"))
                {
                    if (s == null)
                        return null;
                    using (Bitmap raw = new Bitmap(s))
                    {
                        // A 200×100 source at h = 114 gives w = 228; Max(1, …) keeps the width
                        // from rounding to zero.
                        int w = Math.Max(1, (int)Math.Round(h * (double)raw.Width / raw.Height));
                        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(bmp))
                        using (ImageAttributes ia = new ImageAttributes())
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            // Mirrored tiling makes bicubic sampling at the edges read the image's
                            // own pixels, rather than transparent ones from outside it.
                            ia.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(raw, new Rectangle(0, 0, w, h), 0, 0, raw.Width, raw.Height,
                                GraphicsUnit.Pixel, ia);
                        }
                        return bmp;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared by drag-and-drop and the file dialog. A result that is accepted and covers the
        /// build is reported as success; one that is accepted but does not cover it is reported as
        /// a warning; a rejected one shows its reason.
        /// </summary>
        void DoInstallFile(string path)
        {
            LicenseResult res = Licensing.InstallFile(path, dir);
            if (res.Ok)
                Say(res.Covers ? "Done: SlyPilot Pro is unlocked."
                               : "The licence is genuine, but it does not cover this version.", !res.Covers);
            else
                Say("Not accepted: " + res.Why + ".", true);
            RefreshState();
        }

        /// <summary>
        /// The dark title bar applies only when the colour set is neither high contrast nor light;
        /// any failure of either native call leaves the default look.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = (look.Hc || look.Light) ? 0 : 1;               // DWMWA_USE_IMMERSIVE_DARK_MODE
            try { DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
            if (!look.Hc)                                             // the text box's scrollbar follows dark and light
                try { SetWindowTheme(paste.Handle, look.Light ? "Explorer" : "DarkMode_Explorer", null); } catch { }
        }

        /// <summary>
        /// Re-reads the state from disk on every call, so the view always follows what was just
        /// installed or removed.
        /// </summary>
        void RefreshState()
        {
            LicenseResult res = ProGate.Evaluate(dir);
            status.Text = Licensing.Describe(res);

            // Removal is offered while either a licence file or a lease file exists.
            remove.Enabled = File.Exists(ProGate.LicencePath(dir)) || File.Exists(Lease.LeasePath(dir));

            bool ok = ProGate.Allows(res);
            // A genuine licence whose updates period does not cover this build.
            bool uncovered = res != null && res.Ok && !res.Covers;
            // holding a licence turns the pitch into the licence dialogue, so it keeps working after a purchase
            if (ok || uncovered)
            {
                if (title != null)
                    title.Text = ok ? "SlyPilot Pro" : "Your licence does not cover this version";
                pitch = false;
                if (benefit != null)
                    benefit.Visible = false;
                if (freeLbl != null)
                    freeLbl.Visible = false;
                if (whatLbl != null)
                    whatLbl.Text = whatLbl.Text.Replace("SlyPilot Pro adds:",
                        ok ? "Included with your licence:" : "What the licence unlocks again:");
            }

            // the buy button only shows while Pro is locked
            showBuy = !ok;
            buy.Visible = showBuy;
            // While Pro is locked but a genuine licence is held, the button turns into the renew
            // action (see the click handler's URL choice).
            buy.Text = uncovered ? "Renew updates..." : "Buy SlyPilot Pro...";
            // with nothing to buy or activate, Enter closes the dialog
            if (ok)
            {
                // Once Pro is allowed, close becomes the default button and is repainted with the
                // primary style.
                AcceptButton = close;
                close.Primary = true;
                close.Invalidate();
            }
            Relayout();
        }

        /// <summary>
        /// An async void click handler. Blank input gets a warning and nothing runs. The buttons
        /// stay disabled while the install runs so no second install can start, and any exception
        /// is turned into a rejected result.
        /// </summary>
        async void DoInstall(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                Say("Paste the licence key or text first, or open the licence file (or drop it on this window).", true);
                return;
            }
            // a licence key is activated online (one of the key's PCs); anything else runs
            // through the same installer below
            bool online = LicenseClient.LooksLikeKey(text);
            if (online)
                Say("Activating the licence key at vendor.example...", false);
            activate.Enabled = false; openFile.Enabled = false; remove.Enabled = false;
            LicenseResult r;
            // Runs on a pool thread because key activation goes over the network; the await
            // resumes on the UI thread, so the control updates that follow run there.
            try { r = await Task.Run(() => Licensing.Install(text, dir)); }
            catch (Exception ex) { r = new LicenseResult { Ok = false, Why = ex.Message }; }
            // Remove is not re-enabled here; RefreshState sets it from the files that now exist.
            activate.Enabled = true; openFile.Enabled = true;
            if (r.Ok)
            {
                // The paste box is cleared only on success, so rejected text stays there to be
                // corrected.
                paste.Text = "";
                Say(r.Covers
                    ? (online ? "Done: SlyPilot Pro is activated on this PC." : "Done: SlyPilot Pro is unlocked.")
                    : "The licence is genuine, but it does not cover this version.", !r.Covers);
            }
            else
                Say("Not accepted: " + r.Why + ".", true);
            RefreshState();
        }

        /// <summary>
        /// Cancelling the dialog does nothing; a chosen file goes through the same path as a
        /// dropped one.
        /// </summary>
        void DoOpen()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Open your SlyPilot licence";
                d.Filter = "SlyPilot licence (*.lic;*.txt)|*.lic;*.txt|All files|*.*";
                if (d.ShowDialog(this) != DialogResult.OK)
                    return;
                DoInstallFile(d.FileName);
            }
        }

        async void DoRemove()
        {
            // Read before removal runs, to pick the confirmation wording and the progress message.
            bool wasOnline = File.Exists(Lease.LeasePath(dir));
            if (MessageBox.Show(this,
                "Remove the licence from this PC? Pro features lock again until you enter it." +
                (wasOnline ? " The licence server is told, so the activation can be used on another PC." : ""),
                "SlyPilot — Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            activate.Enabled = false; remove.Enabled = false;
            if (wasOnline)
                Say("Freeing this PC's activation at vendor.example...", false);
            string msg;
            try { msg = await Task.Run(() => Licensing.Remove(dir)); }
            catch (Exception ex) { msg = "The licence was removed (" + ex.Message + ")."; }
            activate.Enabled = true;
            // The phrase matches the message Licensing.Remove returns when the server was not
            // reached, so the two wordings have to change together.
            Say(msg, msg.Contains("could not be told"));
            RefreshState();
        }

        /// <summary>
        /// Shows a message under the paste box in the warning or success colour.
        /// </summary>
        void Say(string t, bool warn)
        {
            note.Text = t;
            note.ForeColor = warn ? look.Warn : look.Ok;
            Relayout();     // the note has one line more or one line fewer, so does the rest down
        }

        static void OpenUrl(string url)
        {
            // Shell execution opens the URL with the default handler; failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // bring an existing licence window forward instead of piling up new ones
        public static int Show(string dataDir, string featureId, string lookSpec = "")
        {
            bool fresh;
            using (new Mutex(true, @"Local\EvviViaLicenceWindow", out fresh))
            {
                if (!fresh)
                {
                    IntPtr h = FindWindow(null, "SlyPilot — Pro");
                    if (h != IntPtr.Zero) { ShowWindowAsync(h, 9 /* SW_RESTORE */); SetForegroundWindow(h); }
                    return 0;
                }
                // Visual styles must be enabled before the first window is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LicenceWindow(dataDir, featureId, lookSpec));
                return 0;
            }
        }
    }
}
