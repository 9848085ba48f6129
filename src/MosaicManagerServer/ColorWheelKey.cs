/*
 * Holds a byte RGB colour, a double Y, integer CB and CR values and several byte and integer
 * settings as plain properties with no logic.
 */
using System;

namespace MosaicManagerServer
{
    public class ColorWheelKey
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public double Y { get; set; }
        public Int32 CB { get; set; }
        public Int32 CR { get; set; }
        public byte kg { get; set; }
        public Int32 accept_angle_tg { get; set; }
        public Int32 accept_angle_ctg { get; set; }
        public Int32 one_over_kc { get; set; }
        public byte kfgy_scale { get; set; }
    }
}
