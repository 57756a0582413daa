/*
 * Captures the microphone and the computer's playback through Wasapi and turns them into one
 * 16-bit interleaved stereo stream at 48 kHz. Pump drains each device's packets and resamples them
 * into per-source float buffers. Take then mixes all sources up to a requested sample count, pads
 * sources that have gone quiet and trims ones that run far ahead. Begin throws away anything
 * captured before recording starts, and Resync jumps the stream forward. The same file holds an
 * overlay window base that never takes focus and asks to be left out of screen capture, and a
 * click-through dashed frame built on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviVia;

namespace SlyShot.Rec
{
  /// Mixes the microphone and the sound the computer plays into one 48 kHz stereo stream.
  sealed class AudioMix : IDisposable
  {
    public const int Rate = 48000;

    /// <summary>
    /// Stereo frames already returned by Take; the first entry of every source's L and R lists
    /// stands for this sample index.
    /// </summary>
    long written;
    public bool Any { get { return srcs.Count > 0; } }
    readonly List<Src> srcs = new List<Src>();
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// "mic", "sound" or "mic+sound", depending on which devices opened; stays empty when none did.
    /// </summary>
    public string Which = "";

    public AudioMix(bool mic, bool sound)
    {
      if (mic)
      {
        Wasapi.Capture c = Wasapi.Open(false);
        if (c != null)
        {
          srcs.Add(new Src { Cap = c, Gain = 1f });
          Which = "mic";
        }
      }
      if (sound)
      {
        Wasapi.Capture c = Wasapi.Open(true);
        if (c != null)
        {
          srcs.Add(new Src { Cap = c, Gain = 0.8f });
          Which = Which + (Which == "" ? "" : "+") + "sound";
        }
      }
    }

    /// Reads every packet that is waiting; while paused they are read and thrown away.
    public void Pump(bool paused)
    {
      foreach (Src s in srcs)
      {
        try
        {
          uint n;
          // Reads until no packet is waiting. An exception ends the loop for this source only, and
          // the other sources are still read.
          s.Cap.Cap.GetNextPacketSize(out n);
          while (n > 0)
          {
            IntPtr data;
            uint frames, flags;
            ulong pos, qpc;
            s.Cap.Cap.GetBuffer(out data, out frames, out flags, out pos, out qpc);
            // Updated even while paused, so Take does not treat a paused source as quiet and pad
            // it.
            s.LastPacketMs = clock.ElapsedMilliseconds;
            if (!paused) Resample(s, data, frames, (flags & 2) != 0);   // AUDCLNT_BUFFERFLAGS_SILENT
            s.Cap.Cap.ReleaseBuffer(frames);
            s.Cap.Cap.GetNextPacketSize(out n);
          }
        }
        catch { }
      }
    }

    /// Linear interpolation from the device's rate to 48 kHz.
    void Resample(Src s, IntPtr data, uint frames, bool silent)
    {
      int channels = s.Cap.Channels;
      // Pos is the place of the next output sample between the previous and the current input
      // frame. A 96 kHz device gives a step of 2, so one sample comes out for every two frames; at
      // 44.1 kHz the step is 0.91875, about 1.09 outputs per frame.
      double step = s.Cap.Rate / (double)Rate;
      for (long i = 0; i < frames; i++)
      {
        float l = silent ? 0f : Wasapi.Sample(s.Cap, data, i, 0);
        float r = silent ? 0f : channels > 1 ? Wasapi.Sample(s.Cap, data, i, 1) : l;
        while (s.Pos < 1)
        {
          s.L.Add(s.PrevL + (l - s.PrevL) * (float)s.Pos);
          s.R.Add(s.PrevR + (r - s.PrevR) * (float)s.Pos);
          s.Produced++;
          s.Pos += step;
        }
        s.Pos--;
        s.PrevL = l;
        s.PrevR = r;
      }
    }

    /// The mixed samples up to target, interleaved stereo; null when there are none yet.
    public short[] Take(long target, out long startSample)
    {
      startSample = written;
      if (target <= written) return null;
      long late = 4800;                       // 0.1 s
      long now = clock.ElapsedMilliseconds;
      foreach (Src s in srcs)
      {
        long end = written + s.L.Count;
        // Quiet means no packet has ever arrived, or none for more than 150 ms.
        bool quiet = s.LastPacketMs < 0 || now - s.LastPacketMs > 150;
        // A source that has sent nothing for a while is filled up with silence.
        if (end < target - late && quiet)
        {
          // Pads exactly up to target. Example: written 0, target 9600, 2000 buffered, so 7600
          // zeros are added.
          long pad = target - end;
          for (long i = 0; i < pad; i++)
          {
            s.L.Add(0f);
            s.R.Add(0f);
          }
          s.Produced += pad;
        }
        // More than 0.3 s ahead is dropped.
        long over = written + s.L.Count - (target + 14400);
        if (over > 0 && over <= s.L.Count)
        {
          s.L.RemoveRange(0, (int)over);
          s.R.RemoveRange(0, (int)over);
        }
      }
      long n = target - written;
      // Mixes only as far as every source has samples. With no sources, n stays target - written
      // and the result is silence.
      foreach (Src s in srcs) n = Math.Min(n, s.L.Count);
      if (n <= 0) return null;
      short[] pcm = new short[n * 2];
      for (int i = 0; i < n; i++)
      {
        float l = 0f, r = 0f;
        foreach (Src s in srcs)
        {
          l += s.L[i] * s.Gain;
          r += s.R[i] * s.Gain;
        }
        pcm[2 * i] = Soft(l);
        pcm[2 * i + 1] = Soft(r);
      }
      foreach (Src s in srcs)
      {
        s.L.RemoveRange(0, (int)n);
        s.R.RemoveRange(0, (int)n);
      }
      written += n;
      return pcm;
    }

    /// Soft clipping above 0.9.
    static short Soft(float v)
    {
      // tanh keeps the level below 1.0. For example, 1.0 becomes 0.9 + 0.1·tanh(1) ≈ 0.976.
      if (v > 0.9f) v = 0.9f + 0.1f * (float)Math.Tanh((v - 0.9f) * 10f);
      else if (v < -0.9f) v = -0.9f + 0.1f * (float)Math.Tanh((v + 0.9f) * 10f);
      return (short)Math.Max(-32767f, Math.Min(32767f, v * 32767f));
    }

    public void Begin()
    {
      // Pending packets are read as paused, so they are discarded. Pos and the previous samples
      // are not reset.
      Pump(true);
      foreach (Src s in srcs)
      {
        s.L.Clear();
        s.R.Clear();
      }
      written = 0;
    }

    public void Resync(long target)
    {
      foreach (Src s in srcs)
      {
        s.L.Clear();
        s.R.Clear();
      }
      // written only moves forward; a target behind it leaves it unchanged.
      if (target > written) written = target;
    }

    public void Dispose()
    {
      foreach (Src s in srcs) Wasapi.Close(s.Cap);
      srcs.Clear();
    }

    sealed class Src
    {
      public Wasapi.Capture Cap;
      public float Gain;
      public double Pos;
      public float PrevL, PrevR;
      public long Produced;
      public readonly List<float> L = new List<float>();
      public readonly List<float> R = new List<float>();
      public long LastPacketMs = -1;
    }
  }

  // A borderless overlay: screen recorders leave it out of what they record, and it does not
  // take focus either.
  class NoActivateForm : Form
  {
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Flags a subclass ORs into the extended style in CreateParams.
    /// </summary>
    protected virtual int ExtraExStyle {
      get { return 0; }
    }
    public NoActivateForm()
    {
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      TopMost = true;
      AutoScaleMode = AutoScaleMode.None;
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x08000000  // WS_EX_NOACTIVATE
          | 0x00000080           // WS_EX_TOOLWINDOW
          | 0x00000008           // WS_EX_TOPMOST
          | ExtraExStyle;
        return cp;
      }
    }
    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      // Failures from this call are swallowed, so the window still opens without it.
      try { SetWindowDisplayAffinity(Handle, 0x00000011); } catch { }  // WDA_EXCLUDEFROMCAPTURE
      int dark = 1, round = 2;
      try
      {
        // Return codes are ignored, and exceptions are swallowed as well.
        DwmSetWindowAttribute(Handle, 33, ref round, 4);
        DwmSetWindowAttribute(Handle, 20, ref dark, 4);
      }
      catch { }
      Pointer.GesturesOff(Handle);
    }
    protected override void WndProc(ref Message m)
    {
      if (m.Msg == 0x21)           // WM_MOUSEACTIVATE: never take focus, no matter where
      { m.Result = (IntPtr)3; return; }  // MA_NOACTIVATEANDEAT
      base.WndProc(ref m);
    }
  }

  /// A dashed frame around the recorded area that clicks go through.
  sealed class Outline : NoActivateForm
  {
    Rectangle area;
    protected override int ExtraExStyle {
      get { return 0x00080000 | 0x00000020; }   // WS_EX_LAYERED | WS_EX_TRANSPARENT
    }
    /// <summary>
    /// DPI scale in whole steps: 96–191 dpi gives 1, and 192 gives 2.
    /// </summary>
    int k = 1;

    public Outline()
    {
      // Every pixel painted magenta is see-through, so only the pen strokes show.
      BackColor = Color.Magenta;
      TransparencyKey = Color.Magenta;
    }

    public void Place(Rectangle a, int dpi)
    {
      area = a;
      k = Math.Max(1, dpi / 96);
      // The frame sits 3·k pixels outside the area, so it does not cover the area. It is clipped
      // to the screen that holds the area.
      int pad = 3 * k;
      Rectangle r = Rectangle.Inflate(a, pad, pad);
      Rectangle screen = Screen.FromRectangle(a).Bounds;
      r.Intersect(screen);
      Bounds = r;
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.Clear(Color.Magenta);
      // Inset by k, so the 2·k pen stays inside the window. White is drawn first, and the red
      // dashes go over it, with white showing in the gaps.
      Rectangle r = new Rectangle(k, k, Width - 2 * k - 1, Height - 2 * k - 1);
      using (Pen white = new Pen(Color.White, 2 * k))
        g.DrawRectangle(white, r);
      using (Pen red = new Pen(Color.FromArgb(229, 57, 53), 2 * k) { DashStyle = DashStyle.Dash })
        g.DrawRectangle(red, r);
    }
  }
}
