/*
 * Data contract for a per-tile message: a count, the tile's column and row, a machine ID, the
 * event name, the tile's position, and bucket and key locations for the original, cropped
 * original, filtered tile and HD mosaic.
 */
using System;
using System.Runtime.Serialization;

namespace Serialization
{
    [Serializable]
    [DataContract]
    public class ProduceJSon
    {
        /// <summary>
        /// Wire keys come from DataMember names, not property names, so Pas is sent as count.
        /// </summary>
        [DataMember(Name = "count")]
        public int Pas { get; set; }

        [DataMember(Name = "C")]
        public int Column { get; set; }

        [DataMember(Name = "R")]
        public int Row { get; set; }

        [DataMember(Name = "machineID")]
        public string ID { get; set; }

        [DataMember(Name = "eventName")]
        public string Name { get; set; }

        [DataMember(Name = "position")]
        public PositionJson Pos { get; set; }

        [DataMember(Name = "original")]
        public PathAndBucket S3PathToSource { get; set; }

        [DataMember(Name = "coppedOriginal")]
        public PathAndBucket S3PathToCroppedSource { get; set; }

        [DataMember(Name = "filtered")]
        public PathAndBucket S3PathToTile { get; set; }

        [DataMember(Name = "mosaicHD")]
        public PathAndBucket S3PathToBackground { get; set; }

    }
}
