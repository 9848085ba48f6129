/*
 * Data contract for a tile's rectangle within the mosaic: upper-left x and y, tile width and
 * height, and the full mosaic's width and height, under the short keys x, y, w, h, mosaic_w and
 * mosaic_h.
 */
using System;
using System.Runtime.Serialization;

namespace Serialization
{
    [Serializable]
    [DataContract]
    public class PositionJson
    {
        [DataMember(Name = "x")]
        public int UpperLeftX { get; set; }

        [DataMember(Name = "y")]
        public int UpperLeftY { get; set; }

        [DataMember(Name = "w")]
        public int TileWidth { get; set; }

        [DataMember(Name = "h")]
        public int TileHeight { get; set; }

        [DataMember(Name = "mosaic_w")]
        public int BackgroundWidth { get; set; }

        [DataMember(Name = "mosaic_h")]
        public int BackgroundHeight { get; set; }
    }
}
