/*
 * Serializable integer sizes for a tile and a digital background, as width and height.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class MinimumMosaicEventParameters
    {
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int DigitalBackgroundWidth { get; set; }
        public int DigitalBackgroundHeight { get; set; }
    }
}
