/*
 * Image descriptor with its format, remote Url, local path and pixel size.
 */
using System;

namespace Calabash.Platform.Model
{
    public class Image
    {
        public ImageType Type;

        public string Url;

        public string PhysicalPath;

        public int Width;

        public int Height;
    }
}
