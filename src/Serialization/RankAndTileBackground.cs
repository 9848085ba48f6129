/*
 * Serializable pair of strings holding a rank and a tile.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class RankAndTileBackground
    {
        public string Rank { get; set; }
        public string Tile { get; set; }
    }
}
