/*
 * Holds an image's width and height, and the load-file error code that eResult.FILE_NOT_EXIST
 * shares.
 */
namespace Aurora.Api.DataType
{
    public class ImageSize
    {
        public ImageSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public enum eRESULT
    {
        RESULT_ERR_LOAD_FILE = -14000,
    }
}
