/*
 * Serializable record holding an ID plus original, tile and QR code strings.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class MosaicLatest
    {
        public string ID { get; set; }
        public string Original { get; set; }
        public string Tile { get; set; }
        public string QRCode { get; set; }
    }
}
