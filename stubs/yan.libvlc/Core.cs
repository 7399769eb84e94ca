// Stands in for the yan.libvlc wrapper's libvlc types; the player hands on to LibVLCSharp.
namespace yan.libvlc.Core
{
    // libvlc's player states, with libvlc's numbers (as LibVLCSharp's VLCState).
    public enum libvlc_state_t
    {
        libvlc_NothingSpecial = 0,
        libvlc_Opening = 1,
        libvlc_Buffering = 2,
        libvlc_Playing = 3,
        libvlc_Paused = 4,
        libvlc_Stopped = 5,
        libvlc_Ended = 6,
        libvlc_Error = 7
    }

    public struct libvlc_video_track_t
    {
        public uint i_height;
        public uint i_width;
    }
}
