using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviVia;

namespace SlyShot.Guide
{
    /// <summary>
    /// The window of one guide: its steps in a list, the chosen step's picture as the guide shows
    /// it, and its caption. The title and captions can be changed and steps deleted (each an undo
    /// step; the guide file is written as they end); a step's picture opens in the editor and
    /// shows here again once saved there; the guide exports as a web page or as Markdown.
    /// </summary>
    internal sealed class GuideForm : Form
    {
        private readonly ShotApp app;
        private readonly KitLook L = Look.L;
        private readonly TextBox title = new TextBox();
        private readonly ListBox list = new ListBox();
        private readonly Panel pic = new DoubleBufferedPanel();
        private readonly TextBox caption = new TextBox();
        private readonly Panel titleBox = new Panel(), captionBox = new Panel();
        private readonly Toolbar bar = new Toolbar();
        private readonly List<object> undo = new List<object>();
        private Bitmap shown;
        private bool typing, dirty, filling;
        private string note = "";
        private int dpi = 96;

        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);

        public readonly string FilePath;
        public readonly GuideDoc Doc;

        public GuideForm(ShotApp app, string path)
        {
            this.app = app;
            FilePath = path;
            Doc = GuideDoc.Load(path);

            Text = "SlyPilot — " + Doc.ShownTitle;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = L.Stage; ForeColor = L.Text;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(wa.X + wa.Width * 15 / 100, wa.Y + wa.Height / 10, wa.Width * 70 / 100, wa.Height * 80 / 100);
            MinimumSize = new Size(560, 420);

            // Each box sits in a panel of its colour that gives it room round its words.
            titleBox.Dock = DockStyle.Top; titleBox.BackColor = L.Card; titleBox.Controls.Add(title);
            captionBox.Dock = DockStyle.Bottom; captionBox.BackColor = L.Field; captionBox.Controls.Add(caption);
            title.Dock = DockStyle.Fill; title.BorderStyle = BorderStyle.None;
            title.BackColor = L.Card; title.ForeColor = L.Strong;
            title.Text = Doc.Title;
            list.Dock = DockStyle.Left; list.BorderStyle = BorderStyle.None; list.IntegralHeight = false;
            list.BackColor = L.Card; list.ForeColor = L.Text;
            list.DrawMode = DrawMode.OwnerDrawVariable;
            list.MeasureItem += (s, e) => e.ItemHeight = S(44);
            list.DrawItem += DrawStep;
            caption.Dock = DockStyle.Fill; caption.Multiline = true; caption.BorderStyle = BorderStyle.None;
            caption.BackColor = L.Field; caption.ForeColor = L.Text;
            pic.Dock = DockStyle.Fill; pic.BackColor = L.Stage;
            pic.Paint += PaintPicture;
            pic.Resize += (s, e) => pic.Invalidate();

            bar.Add("edit", 2, "Open this step's picture in the editor", "Edit picture");
            bar.Add("delete", 2, "Delete this step", "Delete step");
            bar.Add("undo", 2, "Undo (Ctrl+Z)", "Undo");
            bar.Add("|", 3, null, null);
            bar.Add("html", 2, "Save the guide as one web page", "Export web page");
            bar.Add("md", 2, "Save the guide as Markdown with a folder of pictures", "Export Markdown");
            bar.Clicked = OnBar;
            bar.IsEnabled = id => id == "undo" ? undo.Count > 0 : id == "edit" || id == "delete" ? Current != null : true;
            bar.Dock = DockStyle.Bottom;

            // The typing in either box is one undo step, which ends (and is saved) when the box
            // is left or another step is chosen.
            title.TextChanged += delegate { if (filling) return; Typed(); Doc.Title = title.Text; Text = "SlyPilot — " + Doc.ShownTitle; };
            caption.TextChanged += delegate
            {
                if (filling || Current == null) return;
                Typed(); Current.Caption = caption.Text.Replace("\r\n", "\n"); list.Invalidate();
            };
            title.Leave += delegate { EndTyping(); };
            caption.Leave += delegate { EndTyping(); };
            list.SelectedIndexChanged += delegate { EndTyping(); ShowStep(); };

            Controls.Add(pic);
            Controls.Add(captionBox);
            Controls.Add(list);
            Controls.Add(titleBox);
            Controls.Add(bar);
            Fill(0);
        }

        private int S(float n) { return (int)Math.Round(n * dpi / 96f); }
        private int U(float n) { return (int)Math.Round(n * Look.Dpi(dpi) / 96f); }

        private GuideStep Current
        {
            get { int i = list.SelectedIndex; return i >= 0 && i < Doc.Steps.Count ? Doc.Steps[i] : null; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            L.TitleBar(Handle);
            try { dpi = Math.Max(96, (int)GetDpiForWindow(Handle)); } catch { }
            bar.Dpi = Look.Dpi(dpi);
            bar.WordButtons = true;
            title.Font = new Font("Segoe UI Semibold", U(20), GraphicsUnit.Pixel);
            caption.Font = new Font("Segoe UI", U(15), GraphicsUnit.Pixel);
            list.Font = new Font("Segoe UI", U(13), GraphicsUnit.Pixel);
            titleBox.Padding = new Padding(S(14), S(10), S(14), S(6));
            titleBox.Height = title.PreferredHeight + S(16);
            captionBox.Padding = new Padding(S(14), S(10), S(14), S(10));
            captionBox.Height = U(64) + S(20);
            list.Width = S(280);
            FitBar();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (IsHandleCreated) FitBar();
        }

        private void FitBar() { bar.Height = bar.Relayout(Math.Max(200, ClientSize.Width)); bar.Invalidate(); }

        /// <summary>Fills the list again from the document and chooses step i (held in range).</summary>
        private void Fill(int i)
        {
            filling = true;
            list.BeginUpdate();
            list.Items.Clear();
            for (int n = 0; n < Doc.Steps.Count; n++) list.Items.Add(n);
            list.EndUpdate();
            title.Text = Doc.Title;
            filling = false;
            if (Doc.Steps.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(Doc.Steps.Count - 1, i));
            else ShowStep();
        }

        private void ShowStep()
        {
            var step = Current;
            filling = true;
            caption.Text = step != null ? step.Caption.Replace("\n", "\r\n") : "";
            caption.Enabled = step != null;
            filling = false;
            if (shown != null) { shown.Dispose(); shown = null; }
            if (step != null)
            {
                try { shown = GuideRender.Render(Doc, step, 0); }
                catch (Exception ex) { note = "The picture could not be shown: " + ex.Message; }
            }
            pic.Invalidate();
            bar.Invalidate();
        }

        private void DrawStep(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Doc.Steps.Count) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(sel ? KitLook.Mix(L.Card, L.Accent, 0.35) : L.Card)) g.FillRectangle(b, e.Bounds);
            float d = S(24);
            var badge = new RectangleF(e.Bounds.X + S(10), e.Bounds.Y + (e.Bounds.Height - d) / 2, d, d);
            using (var b = new SolidBrush(Color.FromArgb(0xE8, 0x50, 0x1F))) g.FillEllipse(b, badge);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString((e.Index + 1).ToString(), e.Font, Brushes.White, badge, sf);
            var tr = new RectangleF(badge.Right + S(10), e.Bounds.Y, e.Bounds.Right - badge.Right - S(14), e.Bounds.Height);
            using (var b = new SolidBrush(L.Text))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(Doc.Steps[e.Index].Caption.Replace("**", "").Replace("\n", " "), e.Font, b, tr, sf);
        }

        private void PaintPicture(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(L.Stage);
            var area = Rectangle.Inflate(pic.ClientRectangle, -S(16), -S(16));
            if (shown == null || area.Width < 1 || area.Height < 1)
            {
                using (var b = new SolidBrush(L.Hint))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(note != "" ? note : Current == null ? "This guide has no steps." : "This step has no picture.", Font, b, pic.ClientRectangle, sf);
                return;
            }
            // Fitted, never enlarged.
            float z = Math.Min(1f, Math.Min(area.Width / (float)shown.Width, area.Height / (float)shown.Height));
            int w = (int)(shown.Width * z), h = (int)(shown.Height * z);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(shown, new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h), 0, 0, shown.Width, shown.Height, GraphicsUnit.Pixel);
        }

        // ---------------- changes ----------------

        private void Typed()
        {
            if (!typing) { undo.Add(Doc.Snapshot()); typing = true; bar.Invalidate(); }
            dirty = true;
        }

        private void EndTyping()
        {
            typing = false;
            Save();
        }

        private void Save()
        {
            if (!dirty) return;
            dirty = false;
            try { Doc.Save(); }
            catch (Exception ex) { note = "The guide could not be saved: " + ex.Message; pic.Invalidate(); }
        }

        private void DeleteStep()
        {
            if (Current == null) return;
            EndTyping();
            int i = list.SelectedIndex;
            undo.Add(Doc.Snapshot());
            Doc.Steps.RemoveAt(i);
            dirty = true; Save();
            Fill(i);
        }

        private void Undo()
        {
            EndTyping();
            if (undo.Count == 0) return;
            int i = list.SelectedIndex;
            Doc.Restore(undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
            dirty = true; Save();
            Text = "SlyPilot — " + Doc.ShownTitle;
            Fill(i);
        }

        private void EditPicture()
        {
            var step = Current;
            if (step == null) return;
            EditorForm f = app.Open(Doc.PicPath(step));
            // Once the editor has saved the picture, the step shows it as it is now.
            if (f != null) f.Saved = delegate { if (!IsDisposed && Current == step) ShowStep(); };
        }

        /// <summary>The file (web page) or folder's guide.md (Markdown) written to target.</summary>
        private string Export(string target, bool md)
        {
            EndTyping();
            string file = md ? GuideExport.Markdown(Doc, target) : GuideExport.Html(Doc, target);
            Log.Line("SlyShot: guide exported as " + (md ? "Markdown" : "a web page"));
            return file;
        }

        private void OnBar(string id)
        {
            switch (id)
            {
                case "edit": EditPicture(); break;
                case "delete": DeleteStep(); break;
                case "undo": Undo(); break;
                case "html":
                    using (var d = new SaveFileDialog { Filter = "Web page (*.html)|*.html", FileName = GuideExport.SafeName(Doc.ShownTitle) + ".html", OverwritePrompt = true })
                        if (d.ShowDialog(this) == DialogResult.OK) Export(d.FileName, false);
                    break;
                case "md":
                    using (var d = new FolderBrowserDialog { Description = "The folder to put the guide's folder in" })
                        if (d.ShowDialog(this) == DialogResult.OK) Export(d.SelectedPath, true);
                    break;
            }
            bar.Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Z | Keys.Control)) { Undo(); return true; }
            if (keyData == Keys.Delete && list.Focused) { DeleteStep(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            EndTyping();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && shown != null) { shown.Dispose(); shown = null; }
            base.Dispose(disposing);
        }

        // ---------------- scripting ----------------

        /// <summary>
        /// Runs one scripted command and replies with the window's state afterwards: step (i),
        /// caption (text), title (text), delete, undo, export (to, md), close.
        /// </summary>
        public void Test(string op, Dictionary<string, object> cmd, Action<string> reply)
        {
            switch (op)
            {
                case "step": list.SelectedIndex = (int)D.Num(cmd, "i", 0); break;
                case "caption": caption.Text = Json.Str(cmd, "text", ""); EndTyping(); break;
                case "title": title.Text = Json.Str(cmd, "text", ""); EndTyping(); break;
                case "delete": DeleteStep(); break;
                case "undo": Undo(); break;
                case "export": reply("file=" + Export(Json.Str(cmd, "to", ""), Json.Bool(cmd, "md", false)) + " " + State()); return;
                case "close": Close(); reply("closed"); return;
            }
            reply(State());
        }

        public string State()
        {
            var step = Current;
            return "step=" + list.SelectedIndex + " steps=" + Doc.Steps.Count + " undo=" + undo.Count
                + " pic=" + (shown != null ? shown.Width + "x" + shown.Height : "-")
                + " title='" + Doc.Title + "' caption='" + (step != null ? step.Caption.Replace("\n", "|") : "") + "'";
        }

        private sealed class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }
    }
}
