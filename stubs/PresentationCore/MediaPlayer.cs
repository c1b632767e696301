// Stand-in for WPF's System.Windows.Media.MediaPlayer, which Mono does not have. It is a plain
// sound device that keeps the opened file and the volume and plays nothing; only the members that
// the program calls are here.
using System;

namespace System.Windows.Media
{
    public class MediaPlayer
    {
        public Uri Source { get; private set; }
        public double Volume { get; set; } = 0.5;
        public bool IsPlaying { get; private set; }

        public void Open(Uri source) { Source = source; IsPlaying = false; }
        public void Play() { IsPlaying = Source != null; }
        public void Stop() { IsPlaying = false; }
        public void Close() { Source = null; IsPlaying = false; }
    }
}
