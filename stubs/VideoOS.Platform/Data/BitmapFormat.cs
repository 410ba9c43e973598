// Stand-in for the host SDK (VideoOS.Platform): the pixel formats of decoded frames.
namespace VideoOS.Platform
{
    public enum BitmapFormat
    {
        BGR24,
        BGRA32,
        YV12,
        YUV420,
        YUV420on709
    }
}
