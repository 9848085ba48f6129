/*
 * Serializable pair of a local file path and a URL.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class LastBackground
    {
        public string LocalPath { get; set; }
        public string URL { get; set; }
    }
}
