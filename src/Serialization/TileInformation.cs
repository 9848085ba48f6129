/*
 * Serializable record of one tile's files: tile without tag, source image, cropped source and
 * digital background, each as a local path and as a URL.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class TileInformation
    {
        public string LocalTileWithoutTag { get; set; }
        public string LocalImageSource { get; set; }
        public string LocalCroppedImageSource { get; set; }
        public string LocalDigitalBackground { get; set; }
        public string TileWithoutTagURL { get; set; }
        public string ImageSourceURL { get; set; }
        public string CroppedImageSourceURL { get; set; }
        public string DigitalBackgroundURL { get; set; }
    }
}
