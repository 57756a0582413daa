/*
 * Runs the editing window for one screenshot. It loads a document and its original bitmap from the
 * app's store, then builds a canvas, a toolbar, a beautify panel and a status bar, and routes
 * toolbar clicks and keyboard shortcuts to canvas operations. Colour, scale and fill changes
 * update the shared style, and when marks are selected they also edit those marks inside one
 * Begin/Commit pair. Secret finding runs text recognition on a cloned bitmap in a worker task and
 * hands the hits back to the UI thread as redact marks. Saving, copying and dragging out render
 * the document with Renderer.Export. A text command interface, Test, replays pointer and key input
 * and reports the editor's state as one line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvviVia;

namespace SlyShot
{
    internal sealed class EditorForm : Form
    {
        /// <summary>
        /// Supplies the store used to open and save, the redact word list for secret finding, and
        /// Send for reporting saves.
        /// </summary>
        readonly ShotApp app;
        readonly Canvas canvas = new Canvas();
        readonly Toolbar bar = new Toolbar();
        readonly BeautifyPanel panel;
        readonly Panel statusBar;
        readonly Label status = new Label();
        readonly LinkLabel keepLink = new LinkLabel();
        readonly Dictionary<string, Tool> tools = new Dictionary<string, Tool>();
        /// <summary>
        /// The unedited picture filled in by Store.Open; it is cloned for recognition, passed to
        /// export and save, and disposed with the form.
        /// </summary>
        readonly Bitmap original;

        readonly KitLook L = Look.L;
        readonly Color Bg, Bar, Fg;
        /// <summary>
        /// A one-off message shown in the status bar in place of the tool hint; canvas changes and
        /// SetTool clear it.
        /// </summary>
        string note = "";
        /// <summary>
        /// True while a secret search runs; it blocks a second start and lights the toolbar button.
        /// </summary>
        bool finding;
        /// <summary>
        /// Stays at 96 until the window handle exists and the real value can be read.
        /// </summary>
        int dpi = 96;
        const int WM_DPICHANGED = 0x02E0;

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        /// <summary>
        /// Used only by the "shot" script command to capture the window into a bitmap.
        /// </summary>
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public ShotDoc Doc { get { return canvas.Doc; } }
        public readonly string FilePath;
        /// <summary>
        /// Filled by Store.Open; together with existing marks it decides whether editing starts
        /// with the select tool.
        /// </summary>
        public bool Reopened;
        /// <summary>
        /// Set by every canvas change and cleared only by a save to the form's own path.
        /// </summary>
        public bool Dirty;
        /// <summary>
        /// Toggled from the status link or the "keep" script command and passed to Store.Save; a
        /// save also honours its own keepEditable argument.
        /// </summary>
        public bool KeepEditable;
        /// <summary>
        /// Called after a save to the form's own file only; any exception it throws is swallowed.
        /// </summary>
        public Action<string> Saved;

        public EditorForm(ShotApp app, string path)
        {
            this.app = app;
            FilePath = path;
            // Store.Open returns the document and fills both the original bitmap and the Reopened
            // flag through out parameters.
            canvas.Doc = app.Store.Open(path, out original, out Reopened);
            canvas.Original = original;

            Text = "SlyPilot — Edit screenshot";
            // When the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg = L.Stage; ForeColor = Fg = L.Text; Bar = L.Card;
            KeyPreview = true;
            // Automatic scaling is off because LayoutAll sizes fonts, paddings and heights by hand
            // through S and U.
            AutoScaleMode = AutoScaleMode.None;
            {
                var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                StartPosition = FormStartPosition.Manual;
                // The window takes the middle 80% of the working area of the screen under the
                // cursor; a 1920 x 1040 area at 0,0 gives bounds 192,104,1536,832.
                Bounds = new Rectangle(wa.X + wa.Width / 10, wa.Y + wa.Height / 10, wa.Width * 8 / 10, wa.Height * 8 / 10);
            }
            MinimumSize = new Size(480, 320);

            // Each toolbar id carries a prefix ("tool:", "color:", "scale:") that BarOn,
            // BarEnabled and OnBar strip by length to get the tool name or index.
            foreach (var t in ToolList.All) bar.Add("tool:" + t[0], 0, ToolList.Title(t[0]));
            bar.Add("|", 3);
            bar.Add("undo", 0, "Undo (Ctrl+Z)"); bar.Add("redo", 0, "Redo (Ctrl+Y)");
            bar.Add("|", 3);
            // These titles are paired by index with Style.Swatches, so swatch i gets names[i] as
            // its tooltip.
            string[] names = { "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Black", "White" };
            for (int i = 0; i < Style.Swatches.Length; i++) bar.Add("color:" + i, 1, names[i], null, Style.Swatches[i]);
            bar.Add("color:other", 1, "Other colour...");
            bar.Add("|", 3);
            // The three scale buttons map to SetScale indices 0 to 2, the same indices the plain
            // 1, 2 and 3 keys use.
            bar.Add("scale:0", 2, "Small (1)", "S"); bar.Add("scale:1", 2, "Medium (2)", "M"); bar.Add("scale:2", 2, "Large (3)", "L");
            bar.Add("fill", 0, "Filled shapes, text on a box");
            bar.Add("|", 3);
            bar.Add("secrets", 0, "Find secrets: hide e-mail addresses, keys, card numbers, phone numbers... with solid boxes (F)");
            bar.Add("beautify", 0, "Beautify: a background, padding, rounded corners and a shadow");
            bar.Add("|", 3);
            bar.Add("copy", 0, "Copy the picture (Ctrl+C)");
            bar.Add("save", 0, "Save (Ctrl+S)"); bar.Add("saveas", 0, "Save as a new file (Ctrl+Shift+S)");
            bar.Add("drag", 0, "Drag the picture from here into a chat, a mail or a folder");
            // The toolbar calls back into the form to handle a click, to ask whether a button is
            // lit or enabled, and to start a drag.
            bar.Clicked = OnBar; bar.IsOn = BarOn; bar.IsEnabled = BarEnabled; bar.DragOut = DragOut;
            bar.Dock = DockStyle.Top;

            statusBar = new Panel { Dock = DockStyle.Bottom, BackColor = Bar };
            statusBar.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a one-pixel rule along the top edge of the status bar.
                using (var pen = new Pen(L.CardLine, 1)) e.Graphics.DrawLine(pen, 0, 0, statusBar.Width, 0);
            };
            status.Dock = DockStyle.Fill; status.BackColor = Bar; status.ForeColor = L.Hint;
            status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
            keepLink.Dock = DockStyle.Right; keepLink.AutoSize = true; keepLink.TextAlign = ContentAlignment.MiddleRight;
            keepLink.LinkColor = Canvas.Accent; keepLink.ActiveLinkColor = L.Strong; keepLink.LinkBehavior = LinkBehavior.HoverUnderline;
            keepLink.Visible = false;
            // Flipping the flag takes effect at the next save; UpdateStatus rewrites both the
            // message and the link text.
            keepLink.LinkClicked += delegate { KeepEditable = !KeepEditable; UpdateStatus(); };
            statusBar.Controls.Add(status); statusBar.Controls.Add(keepLink);

            panel = new BeautifyPanel(canvas) { Dock = DockStyle.Right, Visible = false };
            canvas.Dock = DockStyle.Fill;
            // Any content change marks the document unsaved and drops the note so the tool hint
            // shows again.
            canvas.Changed = delegate { Dirty = true; note = ""; UpdateStatus(); bar.Invalidate(); panel.Invalidate(); };
            // View changes such as zoom only refresh the displays and leave Dirty alone.
            canvas.ViewChanged = delegate { UpdateStatus(); bar.Invalidate(); panel.Invalidate(); };
            canvas.Menu = MakeMenu();

            // WinForms docks controls in reverse of this order, so the status bar, toolbar and
            // panel claim their edges first and the Fill canvas gets what is left.
            Controls.Add(canvas); Controls.Add(panel); Controls.Add(bar); Controls.Add(statusBar);
            // A reopened shot or one that already has marks starts with selection; a fresh shot
            // starts with the arrow tool.
            SetTool(Reopened || Doc.Marks.Count > 0 ? "select" : "arrow");
        }

        /// <summary>
        /// Scales a 96-dpi size to the window dpi, rounding to the nearest pixel; at 144 dpi, S(10)
        /// gives 15.
        /// </summary>
        int S(float n) { return (int)Math.Round(n * dpi / 96f); }
        /// <summary>
        /// Same rounding as S, but the factor comes from Look.Dpi(dpi) rather than the raw window
        /// dpi.
        /// </summary>
        int U(float n) { return (int)Math.Round(n * Look.Dpi(dpi) / 96f); }     // the Look's type and padding

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            L.TitleBar(Handle);
            // Systems without GetDpiForWindow throw when it is called, so the form's DeviceDpi is
            // used instead. Anything under 96 is raised to 96, so S and U never shrink sizes.
            // Mono has no DeviceDpi, so reading it stays in a method of its own; there 96 stands.
            try { dpi = (int)GetDpiForWindow(Handle); } catch { try { dpi = DeviceDpiOf(this); } catch (MissingMethodException) { } }
            if (dpi < 96) dpi = 96;
            // Layout runs only here and on DPI changes, after the real dpi is known.
            LayoutAll();
        }

        static int DeviceDpiOf(Control c) { return c.DeviceDpi; }

        /// <summary>
        /// Pushes the current dpi into the toolbar, canvas and panel and recomputes fonts, paddings
        /// and heights; OnHandleCreated and WM_DPICHANGED both call it.
        /// </summary>
        void LayoutAll()
        {
            bar.Dpi = Look.Dpi(dpi);
            canvas.Dpi = dpi;
            status.Font = new Font("Segoe UI", U(12), FontStyle.Regular, GraphicsUnit.Pixel);
            keepLink.Font = status.Font;
            statusBar.Height = U(28);
            status.Padding = new Padding(U(10), 0, U(10), 0);
            keepLink.Padding = new Padding(0, U(6), U(12), 0);
            panel.Dpi = Look.Dpi(dpi);
            panel.Width = U(260);
            // The toolbar reflows its buttons for the given width (at least 100) and returns the
            // height it needs.
            bar.Height = bar.Relayout(Math.Max(100, ClientSize.Width));
            bar.Invalidate();
            // Refits only a canvas that was already fitted, so a zoom the user chose survives the
            // DPI change.
            if (canvas.Fitted) canvas.Fit();
            UpdateStatus();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Before the handle exists there is nothing to lay out; the height is written only
            // when it changes, to avoid an extra layout pass.
            if (IsHandleCreated && bar != null)
            {
                var h = bar.Relayout(Math.Max(100, ClientSize.Width));
                if (h != bar.Height) bar.Height = h;
                bar.Invalidate();
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED)
            {
                // For WM_DPICHANGED the high word of wParam holds the new DPI; 0x00900090 gives
                // 144.
                dpi = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                var r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                // lParam points to the window rectangle Windows suggests for the new DPI, and the
                // form adopts it.
                Bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                LayoutAll();
                // The message counts as handled with a zero result and never reaches base.WndProc.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Matches the Win32 RECT layout so Marshal.PtrToStructure can read it from lParam.
        /// </summary>
        struct RECT { public int Left, Top, Right, Bottom; }

        // ---------------- tools ----------------

        Tool ToolOf(string name)
        {
            Tool t;
            // Tools are created once per name and cached; a null from ToolList.Create is not
            // cached, so an unknown name returns null again on every call.
            if (!tools.TryGetValue(name, out t)) { t = ToolList.Create(name, canvas); if (t != null) tools[name] = t; }
            return t;
        }

        public void SetTool(string name)
        {
            var t = ToolOf(name);
            // Unknown tool names are ignored and the current tool stays.
            if (t == null) return;
            canvas.SetTool(t);
            note = "";
        }

        /// <summary>
        /// With no tool set, the editor behaves as if the select tool were active.
        /// </summary>
        string CurTool { get { return canvas.Tool == null ? "select" : canvas.Tool.Name; } }

        /// <summary>
        /// The first selected mark's type wins over the active tool; this drives which scale group
        /// applies and which buttons are enabled.
        /// </summary>
        string Subject
        {
            get
            {
                if (canvas.Sel.Count > 0) return canvas.Sel[0].Type;
                return CurTool;
            }
        }

        bool BarOn(string id)
        {
            // Strips the five-character "tool:" prefix and compares the rest with the active tool.
            if (id.StartsWith("tool:")) return id.Substring(5) == CurTool;
            if (id.StartsWith("color:") && id != "color:other")
            {
                int i = int.Parse(id.Substring(6));
                Color c = canvas.Sel.Count > 0 ? canvas.Sel[0].C : canvas.Style.ColorFor(CurTool);
                // For boxed text the swatch is compared with the box colour, because that is the
                // colour SetColor changes on such a mark.
                if (canvas.Sel.Count > 0 && canvas.Sel[0] is TextMark && ((TextMark)canvas.Sel[0]).Box.HasValue) c = ((TextMark)canvas.Sel[0]).Box.Value;
                // Alpha is forced to 255, so a translucent colour still lights its opaque swatch.
                return Style.Swatches[i].ToArgb() == Color.FromArgb(255, c).ToArgb();
            }
            if (id.StartsWith("scale:"))
            {
                string g = Style.ScaleOf(Subject); int i = int.Parse(id.Substring(6));
                // Style.ScaleOf yields "width", "size", "strength" or empty; a scale button is lit
                // only when its index equals the index stored for that group.
                return g == "width" ? canvas.Style.WidthIdx == i : g == "size" ? canvas.Style.SizeIdx == i : g == "strength" ? canvas.Style.StrengthIdx == i : false;
            }
            if (id == "fill") return canvas.Style.Fill;
            // The button stays lit while the effect is on, even after the panel is closed.
            if (id == "beautify") return panel.Visible || Doc.Beautify.On;
            if (id == "secrets") return finding;
            return false;
        }

        bool BarEnabled(string id)
        {
            if (id == "undo") return canvas.History.UndoCount > 0;
            if (id == "redo") return canvas.History.RedoCount > 0;
            if (id.StartsWith("scale:")) return Style.ScaleOf(Subject) != "";
            // Fill only applies to rectangles, ellipses and text.
            if (id == "fill") { string s = Subject; return s == "rect" || s == "ellipse" || s == "text"; }
            // Blur, pixelate, spotlight and crop have no colour, so every colour button is
            // disabled for them.
            if (id.StartsWith("color:")) { string s = Subject; return s != "blur" && s != "pixelate" && s != "spotlight" && s != "crop"; }
            return true;
        }

        void OnBar(string id)
        {
            // Tool buttons switch tools and return at once, skipping the shared toolbar repaint
            // below.
            if (id.StartsWith("tool:")) { SetTool(id.Substring(5)); canvas.Focus(); return; }
            switch (id)
            {
                case "undo": canvas.UndoStep(); break;
                case "redo": canvas.RedoStep(); break;
                case "fill": SetFill(!canvas.Style.Fill); break;
                case "secrets": FindSecrets(false); break;
                case "beautify": ShowPanel(!panel.Visible); break;
                case "drag": note = "Drag from this button into a chat, a mail or a folder."; UpdateStatus(); break;
                case "copy": CopyResult(); break;
                case "save": SaveTo(FilePath, false, false); break;
                case "saveas": SaveAs(); break;
                case "color:other":
                    // The dialog opens on the active tool's current colour.
                    using (var d = new ColorDialog { FullOpen = true, Color = canvas.Style.ColorFor(CurTool) })
                        if (d.ShowDialog(this) == DialogResult.OK) SetColor(d.Color);
                    break;
                default:
                    // Parses the swatch index after the six-character "color:" prefix.
                    if (id.StartsWith("color:")) SetColor(Style.Swatches[int.Parse(id.Substring(6))]);
                    else if (id.StartsWith("scale:")) SetScale(int.Parse(id.Substring(6)));
                    break;
            }
            // Focus returns to the canvas after any button press.
            canvas.Focus();
            bar.Invalidate();
        }

        // ---------------- style and actions ----------------

        public void SetColor(Color c)
        {
            // The colour is remembered per colour group of the first selected mark, or of the
            // active tool when nothing is selected.
            canvas.Style.Colors[Style.ColorGroup(canvas.Sel.Count > 0 ? canvas.Sel[0].Type : CurTool)] = c;
            if (canvas.Sel.Count > 0)
            {
                // One Begin/Commit pair wraps the whole loop, so every selected mark changes in a
                // single committed step.
                canvas.Begin();
                foreach (var m in canvas.Sel)
                {
                    // Area effects keep their colour untouched.
                    if (m is BlurMark || m is PixelateMark || m is SpotlightMark) continue;
                    // Invalidating before and after the change repaints both the old and the new
                    // look of the mark.
                    canvas.Inv(m);
                    // Boxed text takes the colour as its box and gets Mark.Contrast of it for the
                    // letters, so it stays readable.
                    if (m is TextMark && ((TextMark)m).Box.HasValue) { ((TextMark)m).Box = c; ((TextMark)m).C = Mark.Contrast(c); }
                    else m.C = c;
                    canvas.Inv(m);
                }
                canvas.Commit();
            }
            bar.Invalidate();
        }

        public void SetScale(int i)
        {
            // Returns without storing anything when the subject has no scale group.
            string g = Style.ScaleOf(Subject);
            if (g == "") return;
            if (g == "width") canvas.Style.WidthIdx = i;
            else if (g == "size") canvas.Style.SizeIdx = i;
            else canvas.Style.StrengthIdx = i;
            if (canvas.Sel.Count > 0)
            {
                canvas.Begin();
                foreach (var m in canvas.Sel)
                {
                    canvas.Inv(m);
                    // Each selected mark gets the size that matches its kind from the style just
                    // changed; the order matters, because blur and pixelate are caught before the
                    // AreaMark test skips other area marks.
                    if (m is TextMark) ((TextMark)m).Size = canvas.Style.TextSize(canvas);
                    else if (m is CalloutMark) ((CalloutMark)m).Size = canvas.Style.TextSize(canvas);
                    else if (m is StepMark) ((StepMark)m).Dia = canvas.Style.StepDia(canvas);
                    else if (m is BlurMark) ((BlurMark)m).K = canvas.Style.Blur(canvas);
                    else if (m is PixelateMark) ((PixelateMark)m).K = canvas.Style.Pixel(canvas);
                    else if (m is HighlightMark) { if (((HighlightMark)m).Pts != null) m.W = canvas.Style.Width(canvas) * 3f; }
                    else if (!(m is AreaMark)) m.W = canvas.Style.Width(canvas);
                    canvas.Inv(m);
                }
                canvas.Commit();
            }
            bar.Invalidate();
        }

        public void SetFill(bool on)
        {
            canvas.Style.Fill = on;
            if (canvas.Sel.Count > 0)
            {
                canvas.Begin();
                foreach (var m in canvas.Sel)
                {
                    canvas.Inv(m);
                    // Rectangle marks take the fill flag directly; ellipse marks are not changed
                    // here.
                    if (m is RectMark) ((RectMark)m).Fill = on;
                    var t = m as TextMark;
                    // Turning fill on makes the text colour the box colour and the letters
                    // Contrast of it; turning it off gives the text its box colour back. Red text
                    // becomes a red box with contrasting letters, and switching back gives red
                    // text.
                    if (t != null && on && !t.Box.HasValue) { t.Box = t.C; t.C = Mark.Contrast(t.C); }
                    else if (t != null && !on && t.Box.HasValue) { t.C = t.Box.Value; t.Box = null; }
                    canvas.Inv(m);
                }
                canvas.Commit();
            }
            bar.Invalidate();
        }

        public void ShowPanel(bool on)
        {
            // Nothing happens when the panel is already in the requested state.
            if (panel.Visible == on) return;
            panel.Visible = on;
            // Lets the canvas react to the panel being shown or hidden.
            canvas.BeautifyChanged();
            bar.Invalidate();
        }

        public void FindSecrets(bool wait)
        {
            // Only one search runs at a time; later requests are ignored until SecretsFound resets
            // the flag.
            if (finding) return;
            // Closes any open text edit first, so its text is on the canvas before the search
            // starts.
            canvas.EndText(true);
            finding = true;
            note = "Looking for e-mail addresses, keys, card numbers, phone numbers...";
            UpdateStatus(); bar.Invalidate();
            // The worker reads a clone of the original, which it disposes in its finally block, so
            // it never touches the bitmap the form keeps.
            var copy = (Bitmap)original.Clone();
            // The redact word list is copied now, so the worker does not read the app's list while
            // the UI thread runs.
            var words = app.RedactWords.ToArray();
            var task = Task.Run(delegate
            {
                string why;
                List<OcrLine> lines;
                try { lines = Ocr.Read(copy, out why); }
                finally { copy.Dispose(); }
                // When recognition returns no lines, the hit list is null and why carries the
                // reason shown to the user.
                return Tuple.Create(lines == null ? null : Secrets.Find(lines, words), why);
            });
            if (wait)
            {
                // Script mode blocks for up to 60 seconds; if the task has not completed by then,
                // it reports the search as taking too long.
                task.Wait(60000);
                SecretsFound(task.IsCompleted ? task.Result : Tuple.Create((List<SecretHit>)null, "it took too long"));
            }
            else task.ContinueWith(t =>
            {
                try
                {
                    // The continuation runs on a pool thread, so BeginInvoke moves the result to
                    // the UI thread; a failed task becomes a null list with the inner exception's
                    // message, and the catch drops the result when the form can no longer take it.
                    BeginInvoke((Action)delegate { SecretsFound(t.IsFaulted ? Tuple.Create((List<SecretHit>)null, t.Exception.InnerException.Message) : t.Result); });
                }
                catch { }
            });
        }

        void SecretsFound(Tuple<List<SecretHit>, string> r)
        {
            // The flag is cleared before the disposed check, so it never stays set.
            finding = false;
            bar.Invalidate();
            if (IsDisposed) return;
            if (r.Item1 == null)
            {
                note = "The text could not be read (" + r.Item2 + "). Drag Redact (D) over what should be hidden.";
                UpdateStatus();
                return;
            }
            var have = Doc.Marks.OfType<RedactMark>().Select(m => m.R).ToList();
            // A hit is dropped when an existing redact box already covers more than 80% of it; a
            // 100 x 20 hit with a 90 x 20 overlap is covered at 0.9 and skipped.
            var hits = r.Item1.Where(h => !have.Any(c => Cover(c, h.R) > 0.8f)).ToList();
            if (hits.Count == 0)
            {
                note = r.Item1.Count > 0 ? "Everything found is hidden already." : "Nothing found. Drag Redact (D) over anything else that should be hidden.";
                UpdateStatus();
                Log.Line("SlyShot: find secrets: nothing new (" + r.Item1.Count + " found)");
                return;
            }
            canvas.Begin();
            var added = new List<Mark>();
            foreach (var h in hits)
            {
                // New boxes are clipped to the picture bounds and take the style's redact colour.
                var m = new RedactMark { R = RectangleF.Intersect(h.R, new RectangleF(0, 0, original.Width, original.Height)), C = canvas.Style.ColorFor("redact") };
                canvas.Add(m); added.Add(m);
            }
            // The new boxes are selected, so the user can delete any that should stay visible.
            canvas.Select(added.ToArray());
            canvas.Commit();
            // Hits are counted per kind, so two of one kind and one of another read as "2 ..., 1
            // ..." through Secrets.Plural.
            var parts = hits.GroupBy(h => h.Kind).Select(h => h.Count() + " " + Secrets.Plural(h.Key, h.Count()));
            note = "Hidden: " + string.Join(", ", parts) + ". The boxes are selected: Delete any that should stay visible.";
            UpdateStatus();
            Log.Line("SlyShot: find secrets: " + string.Join(", ", hits.GroupBy(h => h.Kind).Select(g => g.Key + "=" + g.Count())));
        }

        /// <summary>
        /// Returns the share of b's area that lies inside a; a = 0,0,10,10 and b = 5,0,10,10
        /// overlap 5 x 10, giving 50/100 = 0.5. A b with no area gives 0, and disjoint rectangles
        /// give 0 because Intersect returns an empty rectangle.
        /// </summary>
        static float Cover(RectangleF a, RectangleF b)
        {
            var i = RectangleF.Intersect(a, b);
            var area = b.Width * b.Height;
            return area > 0 ? i.Width * i.Height / area : 0;
        }

        /// <summary>
        /// An unchanged document whose file exists is handed over as is; otherwise the current
        /// render is written as a PNG with the same base name into a temp folder, replacing any
        /// earlier copy there.
        /// </summary>
        public string DragFile()
        {
            canvas.EndText(true);
            if (!Dirty && File.Exists(FilePath)) return FilePath;
            var dir = Path.Combine(Path.GetTempPath(), "SlyPilot", "drag");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Path.GetFileNameWithoutExtension(FilePath) + ".png");
            using (var b = Renderer.Export(Doc, original)) Pic.SavePng(b, path);
            return path;
        }

        void DragOut()
        {
            string f;
            try { f = DragFile(); }
            catch (Exception ex) { note = "The picture could not be prepared: " + ex.Message; UpdateStatus(); return; }
            var d = new DataObject();
            d.SetData(DataFormats.FileDrop, new[] { f });
            try
            {            // an image too, for things that prefer one
                // Adds a bitmap copy as a second format; the copy is separate from the loaded one,
                // which is disposed, and a failed load still leaves the file drop.
                using (var b = Pic.Load(f)) d.SetData(DataFormats.Bitmap, true, new Bitmap(b));
            }
            catch { }
            // DoDragDrop blocks until the drop finishes and returns the effect the target
            // accepted.
            var r = bar.DoDragDrop(d, DragDropEffects.Copy);
            // A cancelled drag clears the note; a drop of an unsaved document says the changes are
            // not saved yet.
            note = r == DragDropEffects.None ? "" : "Dropped " + Path.GetFileName(f) + (Dirty ? " (with the changes not saved yet)." : ".");
            UpdateStatus();
            Log.Line("SlyShot: dragged out (" + r + ")" + (f == FilePath ? "" : " a copy with unsaved changes"));
        }

        ContextMenuStrip MakeMenu()
        {
            // The menu items repeat the Ctrl+D, Ctrl+] and Ctrl+[ shortcuts from HandleKey and the
            // Delete key.
            return new ContextMenuStrip
            {
                ShowImageMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new KitMenuColors(L)),
                ForeColor = Fg,
                Items =
                {
                    { "Duplicate\tCtrl+D", null, delegate { canvas.Duplicate(); } },
                    { "Bring to front\tCtrl+]", null, delegate { canvas.Order(true); } },
                    { "Send to back\tCtrl+[", null, delegate { canvas.Order(false); } },
                    new ToolStripSeparator(),
                    { "Delete\tDel", null, delegate { canvas.DeleteSelected(); } },
                }
            };
        }

        void UpdateStatus()
        {
            // Returns early while there is no document to describe.
            if (status == null || canvas.Doc == null) return;
            var s = new StringBuilder();
            // Zoom is shown as a percentage, so a factor of 1.5 reads "150 %", followed by the
            // crop size or the full picture size.
            s.Append(Math.Round(canvas.Z * 100)).Append(" %   ");
            var crop = Doc.Crop;
            s.Append(crop.HasValue ? crop.Value.Width + " x " + crop.Value.Height + " (cropped)" : original.Width + " x " + original.Height);
            if (Doc.Beautify.On)
            {
                // With beautify on, it also shows the size of the framed output computed by
                // Renderer.BeautifySize.
                var fr = Renderer.BeautifySize(crop.HasValue ? crop.Value.Size : original.Size, Doc.Beautify);
                s.Append(", framed " + fr.Width + " x " + fr.Height);
            }
            if (Dirty) s.Append("   not saved");
            // A note wins over the tool hint, and an open text edit replaces both with its key
            // help.
            string tip = note != "" ? note : canvas.Tool != null ? canvas.Tool.Hint : "";
            if (canvas.Editing != null) tip = "Enter: done   Shift+Enter: new line   Esc: cancel";
            if (tip != "") s.Append("   |   ").Append(tip);
            // The redaction reminder appears only when no note is showing; the link next to it
            // lets the user switch the keep setting.
            if (Doc.HasRedaction && note == "")
                s.Append(KeepEditable ? "   |   Has redactions: the original is kept, so they can be changed later." : "   |   Has redactions: saved without the original.");
            keepLink.Visible = Doc.HasRedaction;
            keepLink.Text = KeepEditable ? "Do not keep the original" : "Keep it editable";
            status.Text = s.ToString();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While a text box is open, only Ctrl+S and Ctrl+Shift+S are taken here; the exact
            // comparison keeps Ctrl+Shift+S from matching the first test, and every other key
            // reaches the text box.
            if (canvas.Editing != null)
            {
                if (keyData == (Keys.S | Keys.Control)) { canvas.EndText(true); SaveTo(FilePath, false, false); return true; }
                if (keyData == (Keys.S | Keys.Shift | Keys.Control)) { canvas.EndText(true); SaveAs(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            // Otherwise shortcuts are handled before the focused control sees them.
            if (HandleKey(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && canvas.Editing == null)
            {
                // Holding Space (outside text editing) sets the canvas SpaceDown flag and the hand
                // cursor; the key press is suppressed.
                canvas.SpaceDown = true; canvas.Cursor = Cursors.Hand; e.Handled = true; e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Releasing Space restores the active tool's cursor.
            if (e.KeyCode == Keys.Space) { canvas.SpaceDown = false; canvas.Cursor = canvas.Tool != null ? canvas.Tool.Cursor : Cursors.Default; }
            base.OnKeyUp(e);
        }

        public bool HandleKey(Keys keyData)
        {
            var k = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) != 0, shift = (keyData & Keys.Shift) != 0;
            // Any combination with Alt is left to the system.
            if ((keyData & Keys.Alt) != 0) return false;
            if (ctrl)
            {
                switch (k)
                {
                    // Ctrl+Shift+Z redoes, like Ctrl+Y.
                    case Keys.Z: if (shift) canvas.RedoStep(); else canvas.UndoStep(); return true;
                    case Keys.Y: canvas.RedoStep(); return true;
                    case Keys.D: canvas.Duplicate(); return true;
                    case Keys.A: canvas.SelectAll(); return true;
                    case Keys.OemCloseBrackets: canvas.Order(true); return true;
                    case Keys.OemOpenBrackets: canvas.Order(false); return true;
                    case Keys.C: CopyResult(); return true;
                    case Keys.S: if (shift) SaveAs(); else SaveTo(FilePath, false, false); return true;
                    // Zoom shortcuts act around the middle of the canvas, from Center.
                    case Keys.D0: case Keys.NumPad0: canvas.Fit(); return true;
                    case Keys.D1: case Keys.NumPad1: canvas.ZoomTo(1, Center()); return true;
                    case Keys.Oemplus: case Keys.Add: canvas.ZoomStep(1, Center()); return true;
                    case Keys.OemMinus: case Keys.Subtract: canvas.ZoomStep(-1, Center()); return true;
                    default: return false;
                }
            }
            // During a stroke only Escape is reported as handled; every other key passes on
            // untouched.
            if (canvas.InStroke) return k == Keys.Escape;
            // The active tool gets the first chance at plain keys.
            if (canvas.Tool != null && canvas.Tool.Key(k)) return true;
            switch (k)
            {
                case Keys.Delete: case Keys.Back: canvas.DeleteSelected(); return true;
                // Arrows nudge by 1 or, with Shift, by 10, but report the key as handled only when
                // something is selected.
                case Keys.Left: canvas.Nudge(shift ? -10 : -1, 0); return canvas.Sel.Count > 0;
                case Keys.Right: canvas.Nudge(shift ? 10 : 1, 0); return canvas.Sel.Count > 0;
                case Keys.Up: canvas.Nudge(0, shift ? -10 : -1); return canvas.Sel.Count > 0;
                case Keys.Down: canvas.Nudge(0, shift ? 10 : 1); return canvas.Sel.Count > 0;
                // Plain 1 to 3 pick scale index 0 to 2 for the current subject.
                case Keys.D1: case Keys.NumPad1: SetScale(0); return true;
                case Keys.D2: case Keys.NumPad2: SetScale(1); return true;
                case Keys.D3: case Keys.NumPad3: SetScale(2); return true;
                case Keys.Enter:
                    // Enter ends cropping by switching to the select tool.
                    if (CurTool == "crop") { SetTool("select"); return true; }
                    return false;
                case Keys.Escape:
                    // Escape steps back one level each press: first it clears the selection, then
                    // it returns to the select tool, then it closes the form.
                    if (canvas.Sel.Count > 0) canvas.Select(new Mark[0]);
                    else if (CurTool != "select") SetTool("select");
                    else Close();
                    return true;
                default:
                {
                    // Shift with a letter is not a shortcut and falls through to return false.
                    if (shift) break;
                    if (k == Keys.F) { FindSecrets(false); return true; }
                    // Other letters pick a tool through ToolList.NameOfKey; unknown keys are not
                    // handled.
                    string t = ToolList.NameOfKey(k);
                    if (t != null) { SetTool(t); return true; }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The middle of the canvas in its own client coordinates.
        /// </summary>
        PointF Center() { return new PointF(canvas.Width / 2f, canvas.Height / 2f); }

        public void AddMark(Mark m)
        {
            // Adds the mark as a committed step of its own.
            canvas.Begin(); canvas.Add(m); canvas.Commit();
        }

        public void SaveTo(string target, bool asNew, bool keepEditable)
        {
            // An empty target is ignored without any message.
            if (string.IsNullOrEmpty(target)) return;
            canvas.EndText(true);
            var size = app.Store.Save(Doc, original, target, keepEditable || KeepEditable, 90);
            // Saving as a new file leaves Dirty set, because the form's own file is unchanged.
            if (!asNew) Dirty = false;
            note = "Saved " + Path.GetFileName(target) + " (" + size.Width + " x " + size.Height + ").";
            UpdateStatus();
            // Reports the save to the app as a JSON event with the target path and the output
            // size.
            app.Send(Json.Obj("e", "saved", "path", target, "asNew", asNew, "w", size.Width, "h", size.Height));
            Log.Line("SlyShot: saved " + Doc.Marks.Count + " mark(s), " + size.Width + "x" + size.Height + (asNew ? " as a new file" : ""));
            if (!asNew && Saved != null) { try { Saved(target); } catch { } }
        }

        void SaveAs()
        {
            // Offers PNG and JPEG, starting in the source file's folder with the name "<name>
            // edited.png".
            using (var d = new SaveFileDialog
            {
                Filter = "PNG picture (*.png)|*.png|JPEG picture (*.jpg)|*.jpg",
                InitialDirectory = Path.GetDirectoryName(FilePath),
                FileName = Path.GetFileNameWithoutExtension(FilePath) + " edited.png",
                OverwritePrompt = true,
            })
                if (d.ShowDialog(this) == DialogResult.OK) SaveTo(d.FileName, true, false);
        }

        public void CopyResult()
        {
            canvas.EndText(true);
            using (var bmp = Renderer.Export(Doc, original))
            {
                var data = new DataObject();
                // The clipboard gets both a plain bitmap and a PNG stream, which keeps
                // transparency for programs that read that format.
                data.SetData(DataFormats.Bitmap, true, new Bitmap(bmp));
                var ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                data.SetData("PNG", false, ms);
                // Clipboard.SetDataObject retries 8 times, 120 ms apart, when the clipboard is
                // busy; if it still fails, the note says so.
                try { Clipboard.SetDataObject(data, true, 8, 120); note = "Copied to the clipboard."; }
                catch { note = "The clipboard is busy: try again."; }
                UpdateStatus();
            }
        }

        // ---------------- closing ----------------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closes any open text edit first, so its text counts toward Dirty.
            canvas.EndText(true);
            // Only a close by the user asks about unsaved changes; Cancel keeps the form open, and
            // other close reasons close without asking.
            if (Dirty && e.CloseReason == CloseReason.UserClosing)
            {
                var r = MessageBox.Show(this, "Save the changes to " + Path.GetFileName(FilePath) + "?", "SlyPilot — Edit screenshot", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) { e.Cancel = true; return; }
                if (r == DialogResult.Yes) SaveTo(FilePath, false, false);
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The original bitmap belongs to this form and is released with it.
            if (disposing && original != null) original.Dispose();
            base.Dispose(disposing);
        }

        // ---------------- scripting ----------------

        Pt TestPt(float x, float y, Dictionary<string, object> cmd, int clicks = 1)
        {
            var p = new PointF(x, y);
            return new Pt { P = p, S = canvas.ToScreen(p), Shift = Json.Bool(cmd, "shift", false), Ctrl = Json.Bool(cmd, "ctrl", false),
                            Alt = Json.Bool(cmd, "alt", false), Clicks = clicks, Pressure = 0.5f };
        }

        /// <summary>
        /// Reads a number from the command, 0 when absent.
        /// </summary>
        static float F(Dictionary<string, object> d, string k) { return (float)D.Num(d, k, 0); }

        /// <summary>
        /// Runs one script command and returns the State line; "type" without an open text box
        /// returns an error text instead, "dragfile" and "where" prefix their own result, and
        /// unknown commands only return the state.
        /// </summary>
        public string Test(string op, Dictionary<string, object> cmd)
        {
            switch (op)
            {
                case "tool":
                    SetTool(Json.Str(cmd, "name", ""));
                    break;
                case "drag":
                {
                    float x1 = F(cmd, "x1"), y1 = F(cmd, "y1"), x2 = F(cmd, "x2"), y2 = F(cmd, "y2");
                    canvas.Down(TestPt(x1, y1, cmd), null);
                    // The drag moves in ten equal steps; from x 0 to 100 the pointer visits 10,
                    // 20, ... 100 before release.
                    for (int i = 1; i <= 10; i++) canvas.Drag(TestPt(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f, cmd));
                    canvas.Up(TestPt(x2, y2, cmd));
                    break;
                }
                case "click":
                    canvas.Down(TestPt(F(cmd, "x"), F(cmd, "y"), cmd), null);
                    canvas.Up(TestPt(F(cmd, "x"), F(cmd, "y"), cmd));
                    break;
                case "dblclick":
                    canvas.Down(TestPt(F(cmd, "x"), F(cmd, "y"), cmd, 1), null); canvas.Up(TestPt(F(cmd, "x"), F(cmd, "y"), cmd, 1));
                    // The second press carries Clicks = 2, so the canvas sees a double click.
                    canvas.Down(TestPt(F(cmd, "x"), F(cmd, "y"), cmd, 2), null); canvas.Up(TestPt(F(cmd, "x"), F(cmd, "y"), cmd, 2));
                    break;
                case "type":
                    if (canvas.Editing == null) return "no text box is open";
                    // Replaces the open box's text in one go and commits it.
                    canvas.Editing.Text = Json.Str(cmd, "text", "");
                    canvas.EndText(true);
                    break;
                case "key":
                {
                    foreach (var s in Json.Str(cmd, "keys", "").Split(' '))
                    {
                        var k = ParseKey(s);
                        if (k == Keys.None) continue;
                        // While text is open, Return commits the edit and Escape cancels it
                        // instead of going through HandleKey.
                        if (canvas.Editing != null && (k == Keys.Return || k == Keys.Escape))
                        {
                            canvas.EndText(k == Keys.Return);
                            continue;
                        }
                        HandleKey(k);
                    }
                    break;
                }
                case "color":
                    SetColor(D.ParseColor(Json.Str(cmd, "color", ""), Color.Red));
                    break;
                case "scale":
                    SetScale((int)D.Num(cmd, "i", 1));
                    break;
                case "fill":
                    SetFill(Json.Bool(cmd, "on", false));
                    break;
                case "zoom":
                    canvas.ZoomTo(F(cmd, "z"), Center());
                    break;
                case "fit":
                    canvas.Fit();
                    break;
                case "panel":
                    ShowPanel(Json.Bool(cmd, "on", false));
                    break;
                case "beautify":
                    // Changes only the fields present in the command; "on" counts as true when it
                    // is absent.
                    panel.Apply(delegate
                    {
                        var b = Doc.Beautify;
                        if (cmd.ContainsKey("pad")) b.Pad = (int)D.Num(cmd, "pad", b.Pad);
                        if (cmd.ContainsKey("bg")) b.Bg = Json.Str(cmd, "bg", "");
                        if (cmd.ContainsKey("radius")) b.Radius = (int)D.Num(cmd, "radius", b.Radius);
                        if (cmd.ContainsKey("shadow")) b.Shadow = (int)D.Num(cmd, "shadow", b.Shadow);
                        if (cmd.ContainsKey("shape")) b.Shape = Json.Str(cmd, "shape", "");
                        b.On = !cmd.ContainsKey("on") || Json.Bool(cmd, "on", false);
                    }, false);
                    break;
                case "keep":
                    KeepEditable = Json.Bool(cmd, "on", false);
                    UpdateStatus();
                    break;
                case "secrets":
                    FindSecrets(true);
                    break;
                case "dragfile":
                    return "file=" + DragFile() + " " + State();
                case "shot":
                {
                    var to = Json.Str(cmd, "to", "");
                    // Pending messages and a forced repaint run before the capture, so the picture
                    // matches the current state.
                    Application.DoEvents();
                    Refresh();
                    using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            var hdc = g.GetHdc();
                            try { PrintWindow(Handle, hdc, 3); }
                            finally { g.ReleaseHdc(hdc); }
                        }
                        bmp.Save(to, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    break;
                }
                case "where":
                {
                    // Returns the on-screen rectangle of a toolbar button by its id.
                    var r = bar.ScreenRectOf(Json.Str(cmd, "id", ""));
                    return "rect=" + r.X + "," + r.Y + "," + r.Width + "," + r.Height + " " + State();
                }
                case "front":
                    TopMost = Json.Bool(cmd, "on", false);
                    // Bringing the form to the front also activates it.
                    if (TopMost) Activate();
                    break;
            }
            return State();
        }

        /// <summary>
        /// Combines the parts of text such as "ctrl+shift+z" into Control | Shift | Z; digits map
        /// to Keys.D0 to D9 through 48 plus the digit, and letters map to their upper-case codes,
        /// which equal Keys.A to Z. Unknown parts are ignored, and an empty or unknown string gives
        /// Keys.None, which Test skips.
        /// </summary>
        static Keys ParseKey(string s)
        {
            Keys mods = Keys.None;
            foreach (var part in s.Split('+'))
            {
                var p = part.Trim().ToLowerInvariant();
                switch (p)
                {
                    case "": break;
                    case "ctrl": mods |= Keys.Control; break;
                    case "shift": mods |= Keys.Shift; break;
                    case "alt": mods |= Keys.Alt; break;
                    case "del": case "delete": mods |= Keys.Delete; break;
                    case "esc": case "escape": mods |= Keys.Escape; break;
                    case "enter": mods |= Keys.Return; break;
                    case "left": mods |= Keys.Left; break;
                    case "right": mods |= Keys.Right; break;
                    case "up": mods |= Keys.Up; break;
                    case "down": mods |= Keys.Down; break;
                    case "]": mods |= Keys.OemCloseBrackets; break;
                    case "[": mods |= Keys.OemOpenBrackets; break;
                    default:
                        if (p.Length == 1 && char.IsDigit(p[0])) mods = (Keys)((int)mods | (48 + (p[0] - '0')));
                        else if (p.Length == 1 && char.IsLetter(p[0])) mods = (Keys)((int)mods | (char.ToUpperInvariant(p[0])));
                        break;
                }
            }
            return mods;
        }

        /// <summary>
        /// Rounds and formats with invariant culture, so the state text never depends on locale.
        /// </summary>
        static string R(float v) { return Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        static string Rc(RectangleF r) { return R(r.X) + "," + R(r.Y) + "," + R(r.Width) + "," + R(r.Height); }

        /// <summary>
        /// Builds space-separated key=value pairs; "sel" lists indexes into Doc.Marks and "marks"
        /// joins one Describe line per mark with "; ".
        /// </summary>
        public string State()
        {
            var sb = new StringBuilder();
            sb.Append("tool=").Append(CurTool);
            sb.Append(" zoom=").Append(Math.Round(canvas.Z, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" k=").Append(canvas.K.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(" sel=").Append(string.Join(",", canvas.Sel.Select(m => Doc.Marks.IndexOf(m).ToString())));
            sb.Append(" undo=").Append(canvas.History.UndoCount).Append(" redo=").Append(canvas.History.RedoCount);
            sb.Append(" dirty=").Append(Dirty ? 1 : 0).Append(" editing=").Append(canvas.Editing != null ? 1 : 0);
            sb.Append(" crop=").Append(Doc.Crop.HasValue ? Rc(Doc.Crop.Value) : "-");
            var b = Doc.Beautify;
            sb.Append(" beautify=").Append(b.On ? "on" : "off").Append(",").Append(b.Pad).Append(",").Append(b.Bg).Append(",").Append(b.Radius).Append(",").Append(b.Shadow).Append(",").Append(b.Shape);
            sb.Append(" panel=").Append(panel.Visible ? 1 : 0).Append(" keep=").Append(KeepEditable ? 1 : 0).Append(" finding=").Append(finding ? 1 : 0);
            sb.Append(" look=").Append(L.Hc ? "hc" : L.Light ? "light" : "dark").Append(",").Append(L.Accent.R.ToString("X2") + L.Accent.G.ToString("X2") + L.Accent.B.ToString("X2")).Append(",").Append(L.Style).Append(",").Append(L.UiScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var org = canvas.O;
            // The canvas origin is converted to screen coordinates.
            var os = canvas.PointToScreen(new Point((int)org.X, (int)org.Y));
            sb.Append(" org=").Append(os.X).Append(",").Append(os.Y);
            sb.Append(" mousepen=").Append(canvas.MouseDuringPen).Append(" palm=").Append(canvas.TouchIgnored).Append(" penflags=").Append(canvas.LastPenFlags);
            sb.Append(" marks=");
            sb.Append(string.Join("; ", Doc.Marks.Select(Describe)));
            return sb.ToString();
        }

        /// <summary>
        /// Starts each line with type, colour and width, then adds fields by mark type; since blur
        /// and pixelate are area marks, they are caught by the AreaMark test and show their K,
        /// newlines in text show as "|", and a type not listed gets only the head.
        /// </summary>
        static string Describe(Mark m)
        {
            var head = m.Type + " " + D.Hex(m.C) + " w" + Math.Round(m.W, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ";
            if (m is LineMark) return head + R(((LineMark)m).A.X) + "," + R(((LineMark)m).A.Y) + "," + R(((LineMark)m).B.X) + "," + R(((LineMark)m).B.Y) + (((LineMark)m).Mid.HasValue ? " bent" : "");
            if (m is RectMark) return head + Rc(((RectMark)m).R) + (((RectMark)m).Fill ? " fill" : "");
            if (m is AreaMark) return head + Rc(((AreaMark)m).R) + (m is BlurMark ? " k" + ((BlurMark)m).K.ToString() : m is PixelateMark ? " k" + ((PixelateMark)m).K.ToString() : "");
            if (m is HighlightMark) return head + (((HighlightMark)m).Pts != null ? "pts" + ((HighlightMark)m).Pts.Count : Rc(((HighlightMark)m).R));
            if (m is TextMark) return head + R(((TextMark)m).P.X) + "," + R(((TextMark)m).P.Y) + " size" + R(((TextMark)m).Size) + (((TextMark)m).Box.HasValue ? " box" : "") + " '" + ((TextMark)m).S.Replace("\n", "|") + "'";
            if (m is CalloutMark) return head + Rc(((CalloutMark)m).R) + " tail" + R(((CalloutMark)m).Tail.X) + "," + R(((CalloutMark)m).Tail.Y) + " '" + ((CalloutMark)m).S.Replace("\n", "|") + "'";
            if (m is StepMark) return head + R(((StepMark)m).P.X) + "," + R(((StepMark)m).P.Y) + " n" + ((StepMark)m).N + " d" + R(((StepMark)m).Dia);
            if (m is MagnifyMark) return head + Rc(((MagnifyMark)m).Src) + " to " + Rc(((MagnifyMark)m).Dst) + (((MagnifyMark)m).Circle ? "" : " square");
            // Pen marks list their point count, the pressure range (or "-" when empty) and their
            // bounds.
            if (m is PenMark) return head + "pts" + ((PenMark)m).Pts.Count + " pr" + (((PenMark)m).Pr.Count > 0 ? Math.Round(((PenMark)m).Pr.Min(), 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + Math.Round(((PenMark)m).Pr.Max(), 2).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-") + " box" + Rc(((PenMark)m).Bounds);
            return head.TrimEnd();
        }
    }
}
