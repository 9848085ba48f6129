using System;
using System.Collections.Generic;
using Serialization;

namespace MosaicManagerServer.WhatToUploadOnS3
{
    [Serializable]
    public class AWSURLsAndLocalPathsFromImage
    {
        public string ImageURL { get; set; }
        public List<TileAndBackgroundFromImage> StepsFromImage { get; set; }
    }
}
