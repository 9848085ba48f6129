/*
 * Serializable record linking one source image to its tile and background, by local full path and
 * by URL, plus the tile's column and row.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class TileAndBackgroundFromImage
    {
        public string SourceFullPath { get; set; }
        public string TileFullPath { get; set; }
        public string BackgroundFullPath { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }

        public string TileURL { get; set; }
        public string BackgroundURL { get; set; }
        public string SourceURL { get; set; }
    }
}
