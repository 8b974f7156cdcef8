using System.Drawing;
using VisionCommon;

namespace VisionCommonUI
{
    /// <summary>
    /// The tools' thumbnails; none has a picture of its own, so each is a blank placeholder.
    /// </summary>
    public static class ThumbnailImage
    {
        public static Bitmap BarCodeReader()
        {
            return ThumbnailUtil.GetDefaultImage();
        }

        public static Bitmap Blob()
        {
            return ThumbnailUtil.GetDefaultImage();
        }

        public static Bitmap Brightness()
        {
            return ThumbnailUtil.GetDefaultImage();
        }
    }
}
