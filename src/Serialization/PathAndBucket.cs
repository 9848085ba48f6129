/*
 * Names a stored file by bucket and path, serialized under the keys "bucket" and "key".
 */
using System;
using System.Runtime.Serialization;

namespace Serialization
{
    [Serializable]
    [DataContract]
    public class PathAndBucket
    {
        [DataMember(Name = "key")]
        public string PathToFile { get; set; }

        [DataMember(Name = "bucket")]
        public string Bucket { get; set; }
    }
}
