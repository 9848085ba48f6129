/*
 * Generic envelope pairing a status string with a typed response payload.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class GenericAnswer<T>
    {
        public string Status { get; set; }

        public T Response { get; set; }
    }
}
