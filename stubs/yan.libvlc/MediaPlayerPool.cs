// Stands in for the yan.libvlc wrapper's player pool; its players hand on to LibVLCSharp.
namespace yan.libvlc
{
    public class MediaPlayerPool
    {
        public static MediaPlayerPool Instance { get; } = new MediaPlayerPool();

        // Callers dispose their players and never give one back, so each call makes a new one.
        public VlcMediaPlayer GetPlayer(int width, int height, string url, bool mute)
        {
            return new VlcMediaPlayer(width, height, url, mute);
        }
    }
}
