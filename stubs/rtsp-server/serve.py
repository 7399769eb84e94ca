# Test RTSP server on Debian's GStreamer (gst-rtsp-server): serves an .mp4 of H.264 + AAC on loopback as
# rtsp://127.0.0.1:PORT/test (RTP over UDP or TCP) and prints that url once it listens.
# Run: /usr/bin/python3 serve.py CLIP.mp4 [PORT]   (no PORT: a free one)
import sys, gi
gi.require_version('Gst', '1.0'); gi.require_version('GstRtspServer', '1.0')
from gi.repository import Gst, GstRtspServer, GLib
Gst.init(None)
server = GstRtspServer.RTSPServer(address='127.0.0.1', service=sys.argv[2] if len(sys.argv) > 2 else '0')
factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch(f'( filesrc location="{sys.argv[1]}" ! qtdemux name=d '
    'd.video_0 ! queue ! h264parse ! rtph264pay name=pay0 pt=96 config-interval=-1 '
    'd.audio_0 ! queue ! aacparse ! rtpmp4gpay name=pay1 pt=97 )')
server.get_mount_points().add_factory('/test', factory)
server.attach(None)
print(f'rtsp://127.0.0.1:{server.get_bound_port()}/test', flush=True)
GLib.MainLoop().run()
