namespace ZenriDex
{
    // The glass's frame count and the time its frames took, summed per phase in milliseconds. The
    // render thread adds to it; a reset swaps in a fresh one.
    internal sealed class Stats
    {
        public long Frames;
        public double PreMs, CaptureMs, ProcessMs, PresentMs, TotalMs;
    }
}
