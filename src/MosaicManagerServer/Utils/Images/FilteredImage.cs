/*
 * Applies per-pixel colour filters, blend modes, chroma keying and aspect-preserving crops to
 * System.Drawing images and Magick.NET images. Most Bitmap filters follow one path: GetArgbCopy
 * draws the input into a new 32bpp ARGB bitmap, LockBits exposes its memory, Marshal.Copy pulls it
 * into a byte array, a loop rewrites blue, green and red at offsets 0, 1 and 2 of each four-byte
 * pixel, and the array is copied back before UnlockBits. The caller's Image is not touched by
 * those filters and a new Bitmap is returned. Most two-image blends require equal width and height
 * and otherwise return null. Small scalar helpers (the oneColor functions and the HSL, HSV and
 * YCbCr conversions) are shared by the blends, the saturation filters and the chroma-key path,
 * while the resize helpers share Homothetic to find a centred crop with the target aspect ratio.
 */
using ImageMagick;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace MosaicManagerServer
{
    /// <summary>
    /// Static holder for every filter; methods whose first parameter is marked this are extension
    /// methods on System.Drawing.Image, so they can be chained as image.shbxSepia().
    /// </summary>
    public static class FilteredImage
    {
        /// <summary>
        /// A byte already lies in 0..255, so both tests only pass the bound values through and
        /// every input comes back as it was given; chromaKey calls it on values already narrowed by
        /// a byte cast.
        /// </summary>
        public static byte cap(byte b)
        {
            if (b <= 0)
            {
                return 0;
            }
            if (b >= 255)
            {
                return 255;
            }
            return b;
        }

        /// <summary>
        /// Linear-burn style subtraction for one channel: the byte operands are promoted to int, so
        /// d + d2 cannot wrap before the test. Example: 200 and 100 give 300 - 255 = 45, while 100
        /// and 100 sum to 200 and give 0.
        /// </summary>
        public static byte oneColorSubtract(byte d, byte d2)
        {
            // Sums below 255 fall to the else branch and return 0, which is the floor of the
            // blend.
            if ((d + d2) >= 255)
            {
                return (byte)(d + d2 - 255);
            }
            else
                return 0;
        }

        /// <summary>
        /// Colour dodge for one channel: d * 255 is divided by the inverse of d2 in integer
        /// arithmetic and capped at 255. Example: d 50, d2 105 gives 12750 / 150 = 85; d 100, d2
        /// 155 gives 25500 / 100 = 255.
        /// </summary>
        public static byte oneColorColorDodge(byte d, byte d2)
        {
            // The test keeps the divisor 255 - d2 above zero; when d2 is 255 the method returns
            // 255 directly.
            if (d2 != 255)
            {
                return (byte)(Math.Min(255, d * 255 / (255 - d2)));
            }
            return d2;
        }

        /// <summary>
        /// Saturating addition: the int sum is capped at 255 before the cast, so 200 and 100 give
        /// 255 instead of wrapping to 44.
        /// </summary>
        public static byte oneColorAdd(byte d, byte d2)
        {
            return (byte)(Math.Min(255, d + d2));
        }

        /// <summary>
        /// Colour burn for one channel: the inverse of d is scaled by 255 / d2 and subtracted from
        /// 255, with Math.Max flooring at zero. Example: d 200, d2 100 gives 255 - 55 * 255 / 100 =
        /// 255 - 140 = 115; d 100, d2 100 gives 255 - 395, floored to 0.
        /// </summary>
        public static byte oneColorColorBurn(byte d, byte d2)
        {
            // A zero d2 would divide by zero, so that case skips the formula and returns d2, which
            // is 0.
            if (d2 != 0)
            {
                return (byte)(Math.Max(0, 255 - (255 - d) * 255 / d2));
            }
            return d2;

        }

        /// <summary>
        /// Vivid light splits the blend value at 128: the upper half is doubled around 128 and fed
        /// to colour dodge, the lower half is doubled and fed to colour burn, so both helpers see a
        /// blend value in 0..254. Example: d2 200 calls dodge with 144; d2 0 calls burn with 0 and
        /// yields 0.
        /// </summary>
        public static byte oneColorVividLight(byte d, byte d2)
        {
            // The byte casts are safe here because 2 * (d2 - 128) is at most 254 for d2 up to 255,
            // and 2 * d2 is at most 254 for d2 below 128.
            if (d2 >= 128)
            {
                return oneColorColorDodge(d, (byte)(2 * (d2 - 128)));
            }
            return oneColorColorBurn(d, (byte)(2 * (d2)));

        }

        /// <summary>
        /// Per-channel minimum; on a tie d is returned, which has the same value as d2.
        /// </summary>
        public static byte oneColorDarken(byte d, byte d2)
        {
            if (d <= d2)
            {
                return d;
            }
            return d2;
        }

        /// <summary>
        /// Per-channel maximum; on a tie d is returned, which has the same value as d2.
        /// </summary>
        public static byte oneColorLighten(byte d, byte d2)
        {
            if (d >= d2)
            {
                return d;
            }
            return d2;
        }

        /// <summary>
        /// Reflect blend: d squared over the inverse of d2, capped at 255. Example: d 100, d2 55
        /// gives 10000 / 200 = 50; d 200, d2 100 gives 40000 / 155 = 258, capped to 255.
        /// </summary>
        public static byte oneColorReflect(byte d, byte d2)
        {

            // A d2 of 255 would make the divisor zero, so that case returns d2, which is 255.
            if (d2 != 255)
            {
                return (byte)(Math.Min(255, d * d / (255 - d2)));
            }
            return d2;
        }

        /// <summary>
        /// Converts 8-bit RGB to HSL with all three outputs in 0..1. Example: (255, 0, 0) gives l
        /// 0.5, s 1, h 0; (0, 255, 0) gives h 2 / 6 = 0.333. The saturation filters feed it red,
        /// green and blue taken from offsets 2, 1 and 0 of a BGRA pixel.
        /// </summary>
        public static void rgbToHsl(byte r, byte g, byte b, out double h, out double s, out double l)
        {

            if (r > 255 || r < 0)
            {
                Console.WriteLine("Problème de valeur pour r");
            }
            if (g > 255 || g < 0)
            {
                Console.WriteLine("Problème de valeur pour g");
            }
            if (b > 255 || b < 0)
            {
                Console.WriteLine("Problème de valeur pour b");
            }

            // Scaling to 0..1 by dividing a double keeps fractions; dividing the byte by the int
            // 255 without the cast would truncate every channel to 0 or 1.
            double var_r = ((double)r) / 255;
            double var_g = ((double)g) / 255;
            double var_b = ((double)b) / 255;


            double var_Min = Math.Min(Math.Min(var_r, var_g), var_b);    //Min. value of RGB
            double var_Max = Math.Max(Math.Max(var_r, var_g), var_b);    //Max. value of RGB
            double del_Max = var_Max - var_Min;             //Delta RGB value

            // Lightness is the midpoint of the largest and smallest channel, so pure colours and
            // mid greys both sit at 0.5.
            l = (var_Max + var_Min) / 2;

            // When max equals min del_Max is zero, and both the saturation and hue formulas below
            // would divide by it, so this branch sets both to zero instead.
            if (var_Max == var_Min)
            {
                s = h = 0; // achromatic
            }
            else
            {
                // Lightness above one half uses 2 - max - min as divisor so saturation stays
                // within 0..1. Example: (255, 128, 128) gives l 0.751 and s 0.498 / (2 - 1.502) =
                // 1.0.
                if (l > 0.5)
                    s = del_Max * 1 / (2 - var_Max - var_Min);
                else
                    s = del_Max * 1 / (var_Max + var_Min);

                h = 0.0;
                // With red largest the hue is (g - b) / delta; adding 6 when g is below b keeps it
                // non-negative before the division by 6. Example: (255, 0, 128) gives -0.502 + 6 =
                // 5.498, which becomes 0.916.
                if (var_r == var_Max)
                    h = (var_g - var_b) * 1 / del_Max * 1 + ((var_g < var_b) ? 6 : 0);
                else if (var_g == var_Max)
                {
                    // Green and blue maxima shift the hue by 2 and 4 sixths, placing each dominant
                    // channel in its own third of the circle.
                    h = (var_b - var_r) * 1 / del_Max + 2;

                }
                else if (var_b == var_Max)
                    h = (var_r - var_g) * 1 / del_Max + 4;
                // Dividing by 6 maps the sextant value into 0..1, the unit hslToRgb expects.
                h = h / 6;

            }
        }

        /// <summary>
        /// Returns one channel of an HSL colour for hue position t, moving linearly between p and q
        /// on a circle divided into sixths. Example: p 0, q 1, t 1/12 gives 0 + 1 * 6 * (1/12) =
        /// 0.5.
        /// </summary>
        public static double hue2rgb(double p, double q, double t)
        {
            // A single wrap is enough because hslToRgb passes h + 1/3 or h - 1/3 with h in 0..1,
            // so t stays within -1/3 and 4/3.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            // The rising ramp, the plateau at q, the falling ramp and the floor at p cover t in
            // 0..1/6, 1/6..1/2, 1/2..2/3 and the rest.
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        /// <summary>
        /// Inverse of rgbToHsl. Example: h 0, s 1, l 0.5 gives var_2 1 and var_1 0, then red reads
        /// t 1/3 and returns 1 (255), green reads t 0 and returns 0, blue reads t -1/3 wrapped to
        /// 2/3 and returns 0, so the result is (255, 0, 0).
        /// </summary>
        public static void hslToRgb(double h, double s, double l, out byte r, out byte g, out byte b)
        {
            // Zero saturation is grey, so hue is ignored and all channels take the lightness.
            if (s == 0)
            {
                // The cast truncates, so l 0.5 gives 127 rather than 128.
                r = g = b = (byte)(l * 255);
            }
            else
            {
                double var_2;

                // var_2 is the upper bound of the channel range; the two branches mirror the
                // saturation formula in rgbToHsl around l 0.5.
                if (l < 0.5)
                    var_2 = l * (1 + s);
                else
                    var_2 = (l + s) - (s * l);

                // var_1 is the lower bound, chosen so the midpoint of var_1 and var_2 equals l.
                double var_1 = 2 * l - var_2;

                // The three channels sample the hue circle a third apart; the byte casts truncate,
                // so a channel computed as 254.99 comes out as 254 and a round trip through
                // rgbToHsl can drop a channel by one.
                r = (byte)(hue2rgb(var_1, var_2, h + (1.0 / 3)) * 255);
                g = (byte)(hue2rgb(var_1, var_2, h) * 255);
                b = (byte)(hue2rgb(var_1, var_2, h - (1.0 / 3)) * 255);
            }
        }

        /// <summary>
        /// Converts 8-bit RGB to HSV with h, s and v in 0..1. Example: (0, 0, 255) gives v 1, s 1
        /// and a blue-dominant hue of 4, which becomes 240 degrees and then 0.667.
        /// </summary>
        public static void RGB2HSV(byte r, byte g, byte b, out double h, out double s, out double v)
        {
            double var_R, var_G, var_B;
            double var_Min, var_Max;
            double del_Max;

            var_R = (r / 255.0); //RGB from 0 to 255
            var_G = (g / 255.0);
            var_B = (b / 255.0);

            var_Min = Math.Min(Math.Min(var_R, var_G), var_B);    //Min. value of RGB
            var_Max = Math.Max(Math.Max(var_R, var_G), var_B);    //Max. value of RGB
            del_Max = var_Max - var_Min;             //Delta RGB value

            // Value is the largest channel, so any colour with one full channel has v 1.
            v = var_Max;

            if (del_Max == 0)                     //This is a gray, no chroma...
            {
                h = 0;                                //HSV results from 0 to 1
                s = 0;

            }
            else                                    //Chromatic data...
            {
                // var_Max is above zero here because a non-zero delta requires at least one
                // non-zero channel, so this division cannot fail.
                s = del_Max / var_Max;

                h = 0;
                // Each dominant channel picks a sextant offset of 0, 2 or 4, the same scheme as
                // rgbToHsl.
                if (var_R == var_Max)
                    h = ((var_G - var_B) / del_Max);
                else if (var_G == var_Max)
                    h = (2 + (var_B - var_R) / del_Max);
                else if (var_B == var_Max)
                    h = (4 + (var_R - var_G) / del_Max);
                // The sextant value is turned into degrees first so the negative case, possible
                // only when red dominates and green is below blue, can be wrapped by adding 360.
                h *= 60;
                // Example: (255, 0, 128) gives -0.502 sextants, -30.1 degrees, then 329.9 and
                // finally 0.916.
                if (h < 0)
                    h = h + 360;
                h /= 360.0;
            }
        }

        /// <summary>
        /// Inverse of RGB2HSV using the sector method: h becomes 0..6, its whole part N selects a
        /// sector and its fraction c interpolates between p, q and t. Example: h 0.5, s 1, v 1
        /// gives sector 3 with c 0, so red p is 0 and green q and blue v are 255.
        /// </summary>
        public static void HSV2RGB(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            // The outputs start at black so the grey case with v 0 can fall through the s == 0
            // branch and still return (0, 0, 0).
            r = 0; g = 0; b = 0;
            double c, p, q, t, N;
            if (s == 0)
            {
                if (v != 0)
                {
                    r = g = b = (byte)(v * 255);
                    return;
                }
            }
            else
            {
                // Hue is rescaled to degrees so a full turn of 360 can be folded back to 0 on the
                // next line.
                h *= 360;
                // Without this fold h 1.0 would give N 6 and no sector branch would match, leaving
                // the black defaults.
                if (h >= 360) h = 0;
                h /= 60.0;
                // The int cast truncates toward zero, giving whole sector numbers 0 to 5 stored in
                // a double.
                N = (int)h;
                // c is the position inside the sector, from 0 at its start toward 1 at its end.
                c = h - N;
                // p is the channel floor, q falls and t rises across the sector; each sector
                // assigns v, q, t and p to a different channel.
                p = v * (1 - s);
                q = v * (1 - s * c);
                t = v * (1 - s * (1 - c));
                // N holds whole numbers, so thresholds of 0.01, 1.01 and so on select sectors 0
                // through 5 in order.
                if (N < 0.01)
                {
                    r = (byte)(v * 255);
                    g = (byte)(t * 255);
                    b = (byte)(p * 255);
                    return;
                }
                else if (N < 1.01)
                {
                    r = (byte)(q * 255);
                    g = (byte)(v * 255);
                    b = (byte)(p * 255);
                    return;
                }

                else if (N < 2.01)
                {
                    r = (byte)(p * 255);
                    g = (byte)(v * 255);
                    b = (byte)(t * 255);
                    return;
                }

                else if (N < 3.01)
                {
                    r = (byte)(p * 255);
                    g = (byte)(q * 255);
                    b = (byte)(v * 255);
                    return;
                }

                else if (N < 4.01)
                {
                    r = (byte)(t * 255);
                    g = (byte)(p * 255);
                    b = (byte)(v * 255);
                    return;
                }

                else if (N < 5.01)
                {
                    r = (byte)(v * 255);
                    g = (byte)(p * 255);
                    b = (byte)(q * 255);
                    return;
                }
            }
        }

        /// <summary>
        /// Converts RGB to studio-swing Y with signed Cb and Cr, then reduces the chroma pair to
        /// its length, returned, and a direction scaled to 127. Example: (0, 0, 255) gives Y 24.99,
        /// Cb 111.945 and Cr -18.105, magnitude 113.4, and direction (125, -20) after truncation.
        /// </summary>
        public static double RGB2Y(byte r, byte g, byte b, out double y, out int cb, out int cr)
        {
            // From RGB to YCbCr SDTV:
            y = 0.257 * r + 0.504 * g + 0.098 * b;

            // Obtainment of module/angle:
            double magnitude, cb_tmp, cr_tmp;

            // No 128 offset is added, so chroma is signed and centred on zero; every row of
            // coefficients sums to zero, so any grey input gives zero Cb and Cr.
            cb_tmp = -0.148 * r - 0.291 * g + 0.439 * b;
            cr_tmp = 0.439 * r - 0.368 * g - 0.071 * b;
            // A grey input therefore has zero magnitude, and the normalisation below then divides
            // 0.0 by 0.0.
            magnitude = Math.Sqrt(cb_tmp * cb_tmp + cr_tmp * cr_tmp);


            // Normalization of colors:
            cb = (int)(127.0 * (cb_tmp / magnitude));
            // Dividing by the magnitude keeps only the direction, so (cb, cr) has length close to
            // 127 whatever the saturation of the input.
            cr = (int)(127.0 * (cr_tmp / magnitude));
            // The unnormalised chroma length is what RGB2ColorWheelKey turns into its gain and
            // noise radius.
            return magnitude;
        }

        /// <summary>
        /// Precomputes the fixed-point constants chromaKey needs from one key colour and an
        /// acceptance half-angle in degrees: the colour's Y and chroma direction, cone slopes, the
        /// key gain, a luma suppression scale and the key's chroma length.
        /// </summary>
        public static void RGB2ColorWheelKey(byte r, byte g, byte b, double angle, out ColorWheelKey c)
        {
            c = new ColorWheelKey();
            double size, tmp;
            int ctmp, ctmp2;
            // key is a multiplier of 15 applied to the slopes and luma scale; chromaKey later
            // shifts the products right by 4, so each slope acts at 15/16 of its real value.
            double key = 15.0;

            c.R = r;
            c.G = g;
            c.B = b;


            size = RGB2Y(c.R, c.G, c.B, out tmp, out ctmp, out ctmp2);
            c.Y = tmp;
            c.CB = ctmp;
            c.CR = ctmp2;

            // Cone slope scaled by 15 and capped at 255. Example: angle 80 gives tan 5.671, so
            // 85.07 truncates to 85.
            tmp = key * Math.Tan(Math.PI * angle / 180);
            if (tmp > 255) tmp = 255;
            c.accept_angle_tg = (int)tmp;

            // Reciprocal slope scaled the same way. Example: angle 80 gives 15 / 5.671 = 2.645,
            // truncated to 2.
            tmp = key / Math.Tan(Math.PI * angle / 180);
            if (tmp > 255) tmp = 255;
            c.accept_angle_ctg = (int)tmp;

            // one_over_kc is 510 / size - 255, so size 2 gives 0 and size 1 gives 255.
            tmp = 1.0 / size;
            c.one_over_kc = (int)(510.0 * tmp - 255.0);
            if (c.one_over_kc < 0) c.one_over_kc += 256;  //Sert à s'assurer que le résultat d'un décalage vers la droite soit non signé

            // Luma suppression scale: key Y relative to chroma length, times 15, capped at 255.
            // Example: blue with Y 24.99 and size 113.4 gives 3.3, stored as 3.
            tmp = key * c.Y / size; //LSB for RGB luma entre 0 et 255
            if (tmp > 255) tmp = 255;
            c.kfgy_scale = (byte)tmp;

            // kg stores the key's chroma length capped to 127, matching the signed range of the u
            // coordinate it is compared with in chromaKey.
            if (size > 127) size = 127;
            c.kg = (byte)size;    //Luma
        }


        /// <summary>
        /// Replaces pixels of source whose chroma falls inside a cone around the key's chroma
        /// direction with the matching background pixels, writing the result back into source in
        /// place. Both buffers must hold width * height pixels of nci bytes each, with blue, green
        /// and red at offsets 0, 1 and 2; the fourth byte is never written. The work runs in three
        /// passes: RGB to YCbCr for both images, per-pixel keying, and YCbCr back to RGB.
        /// </summary>
        public static void chromaKey(ref byte[] source, byte[] background, ColorWheelKey cki, double noise_level, int width, int height, int nci = 4, bool blackAndWhiteOnly = false)
        {
            // Nine full-frame int planes plus one byte plane are allocated, about 37 bytes per
            // pixel on top of the two input buffers.
            int[] y1 = new int[width * height];
            int[] cb1 = new int[width * height];
            int[] cr1 = new int[width * height];

            int[] y2 = new int[width * height];
            int[] cb2 = new int[width * height];
            int[] cr2 = new int[width * height];

            int[] y3 = new int[width * height];
            int[] cb3 = new int[width * height];
            int[] cr3 = new int[width * height];

            // tr records the key strength f for each pixel, 0 for kept foreground and up to 255
            // for full background.
            byte[] tr = new byte[width * height];

            int red, green, blue; //storage for colors (accepted for tests)
            float k, tmp, f; //k: Key, alpha
            int u, v, z, ytmp;
            int i, j, k2;

            //Conversions from RGB to YCbCr:
            for (i = 0; i < height; i++)
            {
                // Pixel index ij uses width rather than the bitmap stride; for 32-bit pixels with
                // nci 4 the stride is width * 4, so the offsets line up row by row.
                for (j = 0; j < width; j++)
                {
                    // ij addresses the planes, while ij * nci addresses the interleaved byte
                    // buffers.
                    int ij = i * width + j;
                    //from SOURCE:
                    blue = source[ij * nci];
                    green = source[ij * nci + 1];
                    red = source[ij * nci + 2];
                    // Same coefficients as RGB2Y without offsets; the int casts truncate toward
                    // zero, so chroma can be negative.
                    y1[ij] = (int)(0.257 * red + 0.504 * green + 0.098 * blue);
                    cb1[ij] = (int)(-0.148 * red - 0.291 * green + 0.439 * blue);
                    cr1[ij] = (int)(0.439 * red - 0.368 * green - 0.071 * blue);

                    //from BACKGROUND:
                    blue = background[ij * nci];
                    green = background[ij * nci + 1];
                    red = background[ij * nci + 2];
                    y2[ij] = (int)(0.257 * red + 0.504 * green + 0.098 * blue);
                    cb2[ij] = (int)(-0.148 * red - 0.291 * green + 0.439 * blue);
                    cr2[ij] = (int)(0.439 * red - 0.368 * green - 0.071 * blue);
                }
            }

            //Process pixels:
            for (i = 0; i < height; i++)
            {
                for (j = 0; j < width; j++)
                {
                    // Every step below works in integer fixed point; right shifts on negative ints
                    // round toward minus infinity, so -30 >> 7 gives -1.
                    int ij = i * width + j;

                    // u is the chroma projected onto the key direction, the dot product divided by
                    // 128. Example with a blue pixel and a blue key: (111 * 125 + -18 * -20) >> 7
                    // = 14235 >> 7 = 111.
                    v = (cb1[ij] * cki.CB + cr1[ij] * cki.CR) >> 7; // Multiplication de deux nombres signés renvoi 15 bit décalage de 7bits(7..14) produit signe == bit13
                    if (v > 127) v = 127;   //borne positive
                    if (v < -128) v = -128;   //borne négative
                    u = v;

                    //chroma u and v:
                    v = (cr1[ij] * cki.CB - cb1[ij] * cki.CR) >> 7;
                    if (v > 127) v = 127;
                    if (v < -128) v = -128;
                    z = v;

                    // Detection min/max angles
                    // If the angle of the color in Ycbcr is >= to the angle of the chroma key, then there is no mask
                    v = u * cki.accept_angle_tg >> 4;
                    if (v > 127) v = 127;
                    // Pixels outside the cone keep the foreground; in the blue example |z| is 1,
                    // inside the cone, so the else branch runs.
                    if (Math.Abs(z) > v)
                    {
                        // Kept pixels copy their Y and, unless blackAndWhiteOnly zeroes chroma to
                        // give a grey foreground, their Cb and Cr unchanged.
                        tr[ij] = 0;
                        y3[ij] = y1[ij];
                        if (blackAndWhiteOnly)
                        {
                            cb3[ij] = 0;
                            cr3[ij] = 0;
                        }
                        else
                        {
                            cb3[ij] = cb1[ij];
                            cr3[ij] = cr1[ij];
                        }
                    }
                    else
                    {
                        // k is the axis distance at which the cone edge meets this z, |z| divided
                        // by the slope scaled the same way. Example: z -1 with reciprocal slope 2
                        // gives -2 >> 4 = -1, so k is 1.
                        v = z * cki.accept_angle_ctg >> 4;
                        if (v > 127) v = 127;
                        if (v < -128) v = -128;
                        k = Math.Abs(v);
                        tmp = z;

                        // ytmp is how far past the cone edge the pixel lies along the key axis,
                        // floored at zero. Example: 111 - 1 = 110.
                        ytmp = (int)(u - k);
                        if (ytmp < 0) ytmp = 0;
                        // The key strength scales that depth by the gain in int arithmetic before
                        // storing it as float. Example: 110 * 6 / 2 = 330, clipped to 255 below,
                        // so the pixel is fully replaced.
                        f = ytmp * cki.one_over_kc / 2;

                        //Clipping
                        if (f < 0) f = 0;
                        if (f > 255) f = 255;
                        tr[ij] = (byte)f;

                        // Luma is reduced in proportion to the keyed depth, the shift by 4 undoing
                        // the factor of 16 scale. Example: 110 * 3 >> 4 = 20, so Y 24 becomes 4.
                        v = ytmp * cki.kfgy_scale >> 4;
                        if (v > 255) v = 255;
                        v = y1[ij] - v;
                        if (v < 0) v = 0;
                        y3[ij] = v;


                        // Chroma is rebuilt from the cone-edge point (k, z) rotated back by the
                        // key direction, which drops the part of the colour lying along the key
                        // axis beyond the edge. Example: (1 * 125 - (-1) * (-20)) >> 7 = 105 >> 7
                        // = 0.
                        v = (int)(k * cki.CB - tmp * cki.CR) >> 7;
                        if (v < -128) cb3[ij] = -128;
                        else if (v > 127) cb3[ij] = 127;
                        else cb3[ij] = v;

                        // Same rotation for Cr. Example: (1 * -20 + -1 * 125) >> 7 = -145 >> 7 =
                        // -2.
                        v = (int)(k * cki.CR + tmp * cki.CB) >> 7;
                        if (v < -128) cr3[ij] = -128;
                        else if (v > 127) cr3[ij] = 127;
                        else cr3[ij] = v;

                        // Squared distance from the key point in the (z, u) plane, capped at
                        // 65535. Example: z -1 and u 111 against kg 113 give 1 + 4 = 5.
                        v = z * z + (u - cki.kg) * (u - cki.kg);
                        if (v > 65535) v = 65535;
                        // Inside the noise radius the pixel is treated as pure key and fully
                        // replaced. Example: noise_level 20 compares 5 with 400, so f becomes 255.
                        if (v < noise_level * noise_level) f = 255.0f;

                        // Mix of foreground and background weighted by f; dividing by 256 while
                        // the weights sum to 255 makes f 255 yield 255/256 of the background.
                        // Example: background Y 200 with f 255 gives 199.
                        v = (int)((y3[ij] * (0xff - f) / 0x100) + (f * y2[ij] / 0x100));
                        y3[ij] = (v < 255) ? v : 255;

                        // Cb and Cr are mixed with the same weights and clamped to the signed byte
                        // range used throughout.
                        v = (int)((cb3[ij] * (0xff - f) / 0x100) + (f * cb2[ij] / 0x100));
                        if (v < -128) cb3[ij] = -128;
                        else if (v > 127) cb3[ij] = 127;
                        else cb3[ij] = v;

                        v = (int)((cr3[ij] * (0xff - f) / 0x100) + (f * cr2[ij] / 0x100));
                        if (v < -128) cr3[ij] = -128;
                        else if (v > 127) cr3[ij] = 127;
                        else cr3[ij] = v;
                    }
                }
            }

            //Conversions from YCbCr to RGB:
            for (i = 0; i < height; i++)
            {
                // Final pass converting every pixel, kept or keyed, back into the source buffer.
                for (j = 0; j < width; j++)
                {
                    int ij = i * width + j;
                    k2 = ij * nci;
                    // Channels are written at offsets 2, 1 and 0 for red, green and blue; Y is
                    // scaled by 1.164 with no offset subtracted, matching the forward pass that
                    // added none. Example: Y 100 with zero chroma gives 116 in all three channels.
                    source[k2 + 2] = cap((byte)(1.164 * y3[ij] + 1.596 * cr3[ij]));
                    source[k2 + 1] = cap((byte)(1.164 * y3[ij] - 0.813 * cr3[ij] - 0.392 * cb3[ij]));
                    source[k2] = cap((byte)(1.164 * y3[ij] + 2.017 * cb3[ij]));
                }
            }
        }



        /// <summary>
        /// Computes the largest centred rectangle inside a w by h source that has the width:height
        /// ratio of the target, writing its offset into x or y and its size into w and h. Example:
        /// source 1000 by 500 with target 400 by 400 gives a 500 by 500 crop at x 250, y 0.
        /// </summary>
        private static void Homothetic(int width, int height, ref int x, ref int y, ref int w, ref int h)
        {
            // The source is relatively wider than the target when its height-to-width ratio is
            // smaller, so its width is trimmed and its height kept.
            if ((h * 1.0 / (w * 1.0)) < ((height * 1.0) / (width * 1.0)))
            {
                // New width keeps the full height at the target ratio, truncated; x centres the
                // trimmed width. Example: 500 * 400 / 400 = 500 and (1000 - 500) / 2 = 250.
                int newW = (int)(((h * 1.0) * (width * 1.0)) / (height * 1.0));
                x = (int)(((w * 1.0) - (newW * 1.0)) / 2.0);
                w = newW;
            }
            else
            {
                // Otherwise the width is kept and the height trimmed. Example: source 500 by 1000
                // with target 400 by 200 gives 200 * 500 / 400 = 250 rows, starting at y (1000 -
                // 250) / 2 = 375.
                int newH = (int)(((height * 1.0) * (w * 1.0)) / (width * 1.0));
                y = (int)(((h * 1.0) - (newH * 1.0)) / 2.0);
                h = newH;
            }
        }

        /// <summary>
        /// Crops the Magick image to the Homothetic rectangle and copies it onto a new transparent
        /// canvas of that crop size; pixels are not rescaled and the caller's image is cropped in
        /// place by this call.
        /// </summary>
        public static MagickImage MakeImageHomotheticWithoutChangingItsGlobalSize(MagickImage image, int width, int height)
        {
            // x and y start at zero because Homothetic changes only one of them.
            int x = 0, y = 0, w = (int)image.Width, h = (int)image.Height;
            Homothetic(width, height, ref x, ref y, ref w, ref h);
            MagickGeometry magickGeometry = new MagickGeometry(x, y, (uint)w, (uint)h);
            // The canvas matches the crop size, so the result has the target ratio but not the
            // target dimensions.
            MagickImage img2 = new MagickImage(MagickColors.Transparent, (uint)w, (uint)h);
            // Crop mutates the argument; callers that still need the uncropped image must pass a
            // copy.
            image.Crop(magickGeometry);
            // Copy replaces canvas pixels, alpha included, with the cropped image at the origin.
            img2.Composite(image, CompositeOperator.Copy);
            return img2;
        }

        /// <summary>
        /// Resize the image whilst maintaining the ratio and not altering hte global image size
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap MakeImageHomotheticWithoutChangingItsGlobalSize(Image image, int width, int height)
        {
            // Draws the Homothetic crop of the source into a new bitmap of the same size as the
            // crop, so the copy is 1:1 and only the ratio changes. Example: a 1000 by 500 image
            // with target 400 by 400 returns a 500 by 500 bitmap from x 250.
            Size size = image.Size;
            int x = 0, y = 0, w = size.Width, h = size.Height;
            Homothetic(width, height, ref x, ref y, ref w, ref h);
            // The destination rectangle equals the crop size, which is why no scaling takes place.
            Rectangle destRect = new Rectangle(0, 0, w, h);
            Bitmap destImage = new Bitmap(w, h);
            // Copying the resolution keeps the DPI metadata of the source on the result.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes source pixels, alpha included, instead of blending them onto
                // the new bitmap's transparent background.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (System.Drawing.Imaging.ImageAttributes wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored wrapping makes the interpolation filter sample reflected pixels
                    // past the crop edge rather than blending toward transparency, which avoids a
                    // faint border.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    // The four numbers after destRect are the source crop in pixels, taken from
                    // Homothetic.
                    graphics.DrawImage(image, destRect, x, y, w, h, GraphicsUnit.Pixel, wrapMode);
                }
            }
            return destImage;
        }

        /// <summary>
        /// Resize the image whilst maintaining the ratio
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            // Crops to the target ratio with Homothetic and scales that crop to exactly width by
            // height, so the picture fills the output without distortion. Example: 1000 by 500 to
            // 400 by 400 scales the 500 by 500 crop at x 250 down to 400 by 400.
            Size size = image.Size;
            int x = 0, y = 0, w = size.Width, h = size.Height;
            Homothetic(width, height, ref x, ref y, ref w, ref h);
            // Unlike the method above, the destination is the full target size, so DrawImage
            // resamples the crop.
            Rectangle destRect = new Rectangle(0, 0, width, height);
            Bitmap destImage = new Bitmap(width, height);
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (System.Drawing.Imaging.ImageAttributes wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    // Source rectangle from Homothetic, destination the whole output bitmap.
                    graphics.DrawImage(image, destRect, x, y, w, h, GraphicsUnit.Pixel, wrapMode);
                }
            }
            return destImage;
        }

        /// <summary>
        /// Resize the image whilst maintaining the ratio
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static MagickImage ResizeImage(MagickImage image, int width, int height)
        {
            // Returns the same instance when sizes already match, otherwise crops and resizes that
            // same instance in place, so the caller's image is always the one returned.
            if (image.Width == width && image.Height == height)
                return image;

            int x = 0, y = 0, w = (int)image.Width, h = (int)image.Height;
            Homothetic(width, height, ref x, ref y, ref w, ref h);

            MagickGeometry geometry = new MagickGeometry
            {
                X = x,
                Y = y,
                Width = (uint)w,
                Height = (uint)h
            };

            // Clearing the page offset makes the crop coordinates relative to the pixel origin
            // rather than to any virtual canvas position left from earlier operations.
            image.ResetPage();
            image.Crop(geometry);
            // Homothetic truncates, so the crop ratio can be off by a pixel; ignoring aspect ratio
            // forces exactly width by height instead of letting the resize fit inside the box and
            // come out one pixel short.
            image.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
            return image;
        }

        /// <summary>
        /// Makes a 32-bit ARGB copy of any image at the same pixel size; every byte loop in this
        /// class relies on this layout of four bytes per pixel in blue, green, red, alpha order.
        /// The caller owns and disposes the returned bitmap.
        /// </summary>
        public static Bitmap GetArgbCopy(Image sourceImage)
        {
            // Converting to Format32bppArgb also unpacks indexed, 24-bit and other formats into
            // the same four-byte layout.
            var bmpNew = new Bitmap(sourceImage.Width, sourceImage.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gr = Graphics.FromImage(bmpNew))
            {
                // Equal source and destination rectangles in pixels draw 1:1 regardless of the
                // source image's DPI.
                gr.DrawImage(sourceImage, new Rectangle(0, 0, bmpNew.Width, bmpNew.Height), new Rectangle(0, 0, bmpNew.Width, bmpNew.Height), GraphicsUnit.Pixel);
                gr.Flush();
            }
            return bmpNew;
        }

        /// <summary>
        /// Sepia tone: each output channel is a weighted sum of the original red, green and blue,
        /// capped at 255. Names are crossed: tb holds the new red, written at offset 2, and tr the
        /// new blue. Example: grey 100 gives red 135, green 120, blue 93; white gives red 344.5,
        /// capped to 255.
        /// </summary>
        public static Bitmap shbxSepia(this Image sourceImage)
        {
            var bmpNew = GetArgbCopy(sourceImage);
            // The whole bitmap is locked in 32bpp ARGB, the format GetArgbCopy produced, so no
            // conversion happens here.
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            // Stride times height covers every row; for 32-bit pixels the stride is width * 4, so
            // the loop's four-byte step visits each pixel's blue, green, red and alpha bytes.
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            byte max = 255;
            float tb = 0;
            float tg = 0;
            float tr = 0;
            // All three weighted sums read the original bytes before any write, so the order of
            // the stores below cannot affect the result.
            for (int x = 0; x < bytes.Length; x += 4)
            {
                // Weights applied to blue, green and red at offsets 0, 1 and 2 in that order.
                tb = bytes[x] * 0.189f + bytes[x + 1] * 0.769f + bytes[x + 2] * 0.393f;
                tg = bytes[x] * 0.168f + bytes[x + 1] * 0.686f + bytes[x + 2] * 0.349f;
                tr = bytes[x] * 0.131f + bytes[x + 1] * 0.534f + bytes[x + 2] * 0.272f;
                // Only the upper bound needs a cap because every weight is positive.
                bytes[x + 2] = tb > max ? max : (byte)tb;
                bytes[x + 1] = tg > max ? max : (byte)tg;
                bytes[x] = tr > max ? max : (byte)tr;
            }

            // The edited bytes must be copied back while the bits are still locked; after
            // UnlockBits the Scan0 pointer is no longer valid.
            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            // Unlocking commits the buffer to the bitmap that is returned.
            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Grayscale by luma: each pixel gets 0.2126 R + 0.7152 G + 0.0722 B in all three colour
        /// channels, alpha untouched. Example: pure red 255 becomes 54 after truncation.
        /// </summary>
        public static Bitmap shbxGrayscale(this Image sourceImage)
        {
            var bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            float tb = 0;
            for (int x = 0; x < bytes.Length; x += 4)
            {
                // The weights sum to 1, so the result never exceeds 255 and the byte cast below
                // needs no cap.
                tb = (float)(0.2126 * bytes[x + 2] + 0.7152 * bytes[x + 1] + 0.0722 * bytes[x]);
                bytes[x + 2] = bytes[x + 1] = bytes[x] = (byte)tb;
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Inverts each colour channel as 255 minus its value. Example: 10 becomes 245.
        /// </summary>
        public static Bitmap shbxInvert(this Image sourceImage)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            for (int x = 0; x < bytes.Length; x += 4)
            {
                bytes[x] = (byte)(255 - bytes[x]);
                bytes[x + 1] = (byte)(255 - bytes[x + 1]);
                bytes[x + 2] = (byte)(255 - bytes[x + 2]);
                // Alpha is forced to 255, so pixels that were transparent in the source become
                // opaque in the result.
                bytes[x + 3] = 255;
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Adds adjustment to every colour channel with clamping at 0 and 255; a negative
        /// adjustment darkens. Example: 250 + 20 gives 255 and 10 - 30 gives 0. Alpha is unchanged.
        /// </summary>
        public static Bitmap shbxAdjustBrightness(this Image sourceImage, int adjustment)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            for (int x = 0; x < bytes.Length; x += 4)
            {
                // The sum is computed in int, so the tests see the real value before it is
                // narrowed to a byte.
                bytes[x] = (bytes[x] + adjustment > 255) ? (byte)255 : (bytes[x] + adjustment < 0) ? (byte)0 : (byte)(bytes[x] + adjustment);
                bytes[x + 1] = (bytes[x + 1] + adjustment > 255) ? (byte)255 : (bytes[x + 1] + adjustment < 0) ? (byte)0 : (byte)(bytes[x + 1] + adjustment);
                bytes[x + 2] = (bytes[x + 2] + adjustment > 255) ? (byte)255 : (bytes[x + 2] + adjustment < 0) ? (byte)0 : (byte)(bytes[x + 2] + adjustment);
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Binarises the image: a pixel becomes white when its Rec. 709 luma reaches threshold,
        /// else black. A threshold of 0 or less whitens everything and one above 255 blackens
        /// everything. Example: grey 100 against threshold 128 gives black.
        /// </summary>
        public static Bitmap shbxThreshold(this Image sourceImage, int threshold)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
             
            float level = 0;
            byte b;
            byte g;
            byte r; 
            for (int x = 0; x < bytes.Length; x += 4)
            {
                b = bytes[x];
                g = bytes[x + 1];
                r = bytes[x + 2];
                // The luma test uses greater-or-equal, so a pixel exactly at the threshold turns
                // white.
                level = ((0.2126 * r + 0.7152 * g + 0.0722 * b) >= threshold ? 255 : 0);
                bytes[x] = bytes[x + 1] = bytes[x + 2] = (byte)(level);
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Weighted average of two images of equal size, channel by channel: (a * level + b *
        /// level2) / (level + level2) in integer arithmetic. Example: levels 3 and 1 with values
        /// 200 and 40 give 640 / 4 = 160. Alpha comes from the first image.
        /// </summary>
        public static Bitmap shbxAverage(this Image sourceImage, int level, Image sourceImage2, int level2)
        {
            // On mismatched dimensions nothing is allocated and null is returned, so callers must
            // check the result.
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);


                // The second image gets its own ARGB copy so both buffers share the four-byte
                // layout and can be walked with the same index x.
                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                // Integer division follows, so level + level2 must not be zero or
                // DivideByZeroException is thrown.
                int totalLevel = level + level2;
                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Truncating division drops fractions. Example: levels 1 and 1 with 1 and 2
                    // give 3 / 2 = 1.
                    byte b = (byte)((bytes[x] * level + bytes2[x] * level2) / totalLevel);
                    bytes[x] = b > 255 ? (byte)255 : b;

                    byte g = (byte)((bytes[x + 1] * level + bytes2[x + 1] * level2) / totalLevel);
                    bytes[x + 1] = g > 255 ? (byte)255 : g;

                    byte r = (byte)((bytes[x + 2] * level + bytes2[x + 2] * level2) / totalLevel);
                    bytes[x + 2] = r > 255 ? (byte)255 : r;
                }

                // Only the first buffer is written back; the second copy is read-only input and is
                // disposed below.
                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                // The temporary copy of the second image is disposed, while the first copy is
                // returned to the caller, who owns it.
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            // Size mismatch result; no exception is thrown.
            return null;
        }

        /// <summary>
        /// Screen blend whose blend layer is scaled by opacityLevel as a percentage: 255 - (255 -
        /// a) * (255 - opacityLevel * b / 100) / 255. With self the pixel screens against itself,
        /// though the second image must still match in size. Example: a 100, b 100, opacity 100
        /// gives 255 - 155 * 155 / 255 = 161; opacity 0 returns a unchanged.
        /// </summary>
        public static Bitmap shbxScreen(this Image sourceImage, Image sourceImage2, int opacityLevel, bool self)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // self is checked per pixel; both branches use the same integer formula and
                    // differ only in the blend-layer source.
                    if (self)
                    {
                        // Each channel's expression reads that channel before overwriting it, so
                        // updating in place is consistent.
                        bytes[x] = (byte)(255 - ((255 - bytes[x]) * (255 - (opacityLevel * bytes[x] / 100))) / 255);
                        bytes[x + 1] = (byte)(255 - ((255 - bytes[x + 1]) * (255 - (opacityLevel * bytes[x + 1] / 100))) / 255);
                        bytes[x + 2] = (byte)(255 - ((255 - bytes[x + 2]) * (255 - (opacityLevel * bytes[x + 2] / 100))) / 255);
                    }
                    else
                    {
                        // Blend layer taken from the second image at the same byte offset.
                        bytes[x] = (byte)(255 - ((255 - bytes[x]) * (255 - (opacityLevel * bytes2[x] / 100))) / 255);
                        bytes[x + 1] = (byte)(255 - ((255 - bytes[x + 1]) * (255 - (opacityLevel * bytes2[x + 1] / 100))) / 255);
                        bytes[x + 2] = (byte)(255 - ((255 - bytes[x + 2]) * (255 - (opacityLevel * bytes2[x + 2] / 100))) / 255);
                    }
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Multiply blend faded by the blend layer's alpha: alpha * a * b / 255 + (1 - alpha) * a.
        /// With self the pixel multiplies with itself using its own alpha. Example: a 200, b 100 at
        /// full alpha gives 78; zero alpha leaves a unchanged.
        /// </summary>
        public static Bitmap shbxMultiply(this Image sourceImage, Image sourceImage2, bool self)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                double opacityB = 0;
                double otherOpB = 0;
                for (int x = 0; x < bytes.Length; x += 4)
                {
                    if (self)
                    {
                        // Alpha at offset 3 is normalised to 0..1 and used as the blend weight.
                        opacityB = bytes[x + 3] / 255.0; //opacity level 

                        // The byte product is at most 65025 in int, so it cannot overflow.
                        // Example: a 128 at full alpha gives 16384 / 255 = 64.
                        bytes[x] = (byte)(opacityB * (bytes[x] * bytes[x]) / 255.0 + (1 - opacityB) * bytes[x]);

                        bytes[x + 1] = (byte)(opacityB * (bytes[x + 1] * bytes[x + 1]) / 255.0 + (1 - opacityB) * bytes[x + 1]);

                        bytes[x + 2] = (byte)(opacityB * (bytes[x + 2] * bytes[x + 2]) / 255.0 + (1 - opacityB) * bytes[x + 2]);
                    }
                    else
                    {
                        // In the two-image case the weight is the second image's alpha, not the
                        // first's.
                        otherOpB = bytes2[x + 3] / 255.0;
                        bytes[x] = (byte)(otherOpB * (bytes[x] * bytes2[x]) / 255.0 + (1 - otherOpB) * bytes[x]);
                        bytes[x + 1] = (byte)(otherOpB * (bytes[x + 1] * bytes2[x + 1]) / 255.0 + (1 - otherOpB) * bytes[x + 1]);
                        bytes[x + 2] = (byte)(otherOpB * (bytes[x + 2] * bytes2[x + 2]) / 255.0 + (1 - otherOpB) * bytes[x + 2]);
                    }
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Darken blend: each colour channel keeps the smaller of the two images' values; alpha
        /// comes from the first image.
        /// </summary>
        public static Bitmap shbxDarken(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // A channel is replaced only when the second image is darker, so ties keep the
                    // first image's value.
                    if (bytes[x] > bytes2[x])
                    {
                        bytes[x] = bytes2[x];
                    }

                    if (bytes[x + 1] > bytes2[x + 1])
                    {
                        bytes[x + 1] = bytes2[x + 1];
                    }

                    if (bytes[x + 2] > bytes2[x + 2])
                    {
                        bytes[x + 2] = bytes2[x + 2];
                    }

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Lighten blend: each colour channel keeps the larger value of the two images; alpha comes
        /// from the first image.
        /// </summary>
        public static Bitmap shbxLighten(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    if (bytes[x] < bytes2[x])
                    {
                        bytes[x] = bytes2[x];
                    }

                    if (bytes[x + 1] < bytes2[x + 1])
                    {
                        bytes[x + 1] = bytes2[x + 1];
                    }

                    if (bytes[x + 2] < bytes2[x + 2])
                    {
                        bytes[x + 2] = bytes2[x + 2];
                    }

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Difference blend: each channel becomes the absolute difference of the two images.
        /// Example: 50 and 200 give 150; identical images give black.
        /// </summary>
        public static Bitmap shbxDifference(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Subtraction of promoted ints can be negative, and Math.Abs brings it back
                    // into 0..255 before the cast.
                    bytes[x] = (byte)Math.Abs(bytes[x] - bytes2[x]);
                    bytes[x + 1] = (byte)Math.Abs(bytes[x + 1] - bytes2[x + 1]);
                    bytes[x + 2] = (byte)Math.Abs(bytes[x + 2] - bytes2[x + 2]);

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Negation blend: 255 - |255 - a - b|, symmetric in the two images. Example: 100 and 100
        /// give 200; 200 and 200 give 110.
        /// </summary>
        public static Bitmap shbxNegate(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The inner expression ranges from -255 to 255, so the outer result stays
                    // within 0..255.
                    bytes[x] = (byte)(255 - Math.Abs(255 - bytes[x] - bytes2[x]));
                    bytes[x + 1] = (byte)(255 - Math.Abs(255 - bytes[x + 1] - bytes2[x + 1]));
                    bytes[x + 2] = (byte)(255 - Math.Abs(255 - bytes[x + 2] - bytes2[x + 2]));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Exclusion blend: a + b - 2 * (a * b / 255) with the product divided before doubling.
        /// Example: 255 and 255 give 0; 255 and 0 give 255; 128 and 128 give 256 - 128 = 128.
        /// </summary>
        public static Bitmap shbxExclusion(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The integer division truncates first. Example: 200 and 60 give 260 - 2 * 47
                    // = 166.
                    bytes[x] = (byte)((bytes[x] + bytes2[x] - 2 * (((bytes[x] * bytes2[x]) / 255))));
                    bytes[x + 1] = (byte)((bytes[x + 1] + bytes2[x + 1] - 2 * (((bytes[x + 1] * bytes2[x + 1]) / 255))));
                    bytes[x + 2] = (byte)((bytes[x + 2] + bytes2[x + 2] - 2 * (((bytes[x + 2] * bytes2[x + 2]) / 255))));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Overlay blend, branching on the first image's channel: dark values multiply, light
        /// values screen, each doubled. Example: a 100, b 200 gives 2 * 78 = 156; a 200, b 100
        /// gives 255 - 66 = 189.
        /// </summary>
        public static Bitmap shbxOverlay(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The branch reads this channel before it is written, so the test sees the
                    // original value.
                    if (bytes[x] < 128)
                    {
                        bytes[x] = (byte)(2 * ((bytes[x] * bytes2[x]) / 255));
                    }
                    else
                    {
                        // Screen half: 2 * (255 - a) * (255 - b) is divided by 255 before
                        // subtracting from 255.
                        bytes[x] = (byte)(255 - ((2 * (255 - bytes[x]) * (255 - bytes2[x])) / 255));
                    }

                    if (bytes[x + 1] < 128)
                    {
                        bytes[x + 1] = (byte)(2 * ((bytes[x + 1] * bytes2[x + 1]) / 255));
                    }
                    else
                    {
                        bytes[x + 1] = (byte)(255 - ((2 * (255 - bytes[x + 1]) * (255 - bytes2[x + 1])) / 255));
                    }

                    if (bytes[x + 2] < 128)
                    {
                        bytes[x + 2] = (byte)(2 * ((bytes[x + 2] * bytes2[x + 2]) / 255));
                    }
                    else
                    {
                        bytes[x + 2] = (byte)(255 - ((2 * (255 - bytes[x + 2]) * (255 - bytes2[x + 2])) / 255));
                    }

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Hard light: the same two formulas as the overlay above, but the branch is chosen by the
        /// second image's channel. Example: a 200, b 100 takes the multiply branch and gives 2 * 78
        /// = 156.
        /// </summary>
        public static Bitmap shbxHardLight(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Testing bytes2 instead of bytes is the only difference from shbxOverlay.
                    if (bytes2[x] < 128)
                    {
                        bytes[x] = (byte)(2 * ((bytes[x] * bytes2[x]) / 255));
                    }
                    else
                    {
                        bytes[x] = (byte)(255 - ((2 * (255 - bytes[x]) * (255 - bytes2[x])) / 255));
                    }

                    if (bytes2[x + 1] < 128)
                    {
                        bytes[x + 1] = (byte)(2 * ((bytes[x + 1] * bytes2[x + 1]) / 255));
                    }
                    else
                    {
                        bytes[x + 1] = (byte)(255 - ((2 * (255 - bytes[x + 1]) * (255 - bytes2[x + 1])) / 255));
                    }

                    if (bytes2[x + 2] < 128)
                    {
                        bytes[x + 2] = (byte)(2 * ((bytes[x + 2] * bytes2[x + 2]) / 255));
                    }
                    else
                    {
                        bytes[x + 2] = (byte)(255 - ((2 * (255 - bytes[x + 2]) * (255 - bytes2[x + 2])) / 255));
                    }
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Soft light: the base channel is first compressed to a / 2 + 64, range 64..191, and then
        /// run through the hard-light formulas. Example: a 100, b 100 gives a' 114 and 22800 / 255
        /// = 89; a 100, b 200 gives 255 - 60 = 195.
        /// </summary>
        public static Bitmap shbxSoftLight(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    if (bytes2[x] < 128)
                    {
                        // Evaluated left to right in int: 2 * a' * b, then divided by 255. A blend
                        // value of 0 yields 0 whatever the base.
                        bytes[x] = (byte)(2 * (bytes[x] / 2 + 64) * bytes2[x] / 255);
                    }
                    else
                    {
                        // A blend value of 255 makes the subtracted term zero, so the result is
                        // 255 whatever the base.
                        bytes[x] = (byte)(255 - (2 * (255 - (bytes[x] / 2 + 64)) * (255 - bytes2[x]) / 255));
                    }

                    if (bytes2[x + 1] < 128)
                    {
                        bytes[x + 1] = (byte)(2 * (bytes[x + 1] / 2 + 64) * bytes2[x + 1] / 255);
                    }
                    else
                    {
                        bytes[x + 1] = (byte)(255 - (2 * (255 - (bytes[x + 1] / 2 + 64)) * (255 - bytes2[x + 1]) / 255));
                    }

                    if (bytes2[x + 2] < 128)
                    {
                        bytes[x + 2] = (byte)(2 * (bytes[x + 2] / 2 + 64) * bytes2[x + 2] / 255);
                    }
                    else
                    {
                        bytes[x + 2] = (byte)(255 - (2 * (255 - (bytes[x + 2] / 2 + 64)) * (255 - bytes2[x + 2]) / 255));
                    }

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Linear burn: a + b - 255, floored at 0, the same rule as oneColorSubtract inlined.
        /// Example: 200 and 100 give 45.
        /// </summary>
        public static Bitmap shbxSubtract(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The sum is tested before subtracting, so no negative value reaches the byte
                    // cast.
                    bytes[x] = (byte)((bytes[x] + bytes2[x] < 255) ? 0 : (bytes[x] + bytes2[x] - 255));
                    bytes[x + 1] = (byte)((bytes[x + 1] + bytes2[x + 1] < 255) ? 0 : (bytes[x + 1] + bytes2[x + 1] - 255));
                    bytes[x + 2] = (byte)((bytes[x + 2] + bytes2[x + 2] < 255) ? 0 : (bytes[x + 2] + bytes2[x + 2] - 255));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Colour dodge per channel, the same rule as oneColorColorDodge inlined: a * 255 / (255 -
        /// b) capped at 255, with b 255 returning 255.
        /// </summary>
        public static Bitmap shbxColorDodge(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The equality test comes first so the division never sees a zero divisor.
                    // Example: a 50, b 105 gives 85.
                    bytes[x] = (byte)(bytes2[x] == 255 ? bytes2[x] : Math.Min(255, (bytes[x] * 255) / (255 - bytes2[x])));
                    bytes[x + 1] = (byte)(bytes2[x + 1] == 255 ? bytes2[x + 1] : Math.Min(255, (bytes[x + 1] * 255) / (255 - bytes2[x + 1])));
                    bytes[x + 2] = (byte)(bytes2[x + 2] == 255 ? bytes2[x + 2] : Math.Min(255, (bytes[x + 2] * 255) / (255 - bytes2[x + 2])));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Saturating additive blend: each channel becomes min(255, a + b). Example: 200 and 100
        /// give 255.
        /// </summary>
        public static Bitmap shbxAdd(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Bytes are promoted to int before adding, so the sum can reach 510 and be
                    // capped rather than wrap.
                    bytes[x] = (byte)Math.Min(255, bytes[x] + bytes2[x]);
                    bytes[x + 1] = (byte)Math.Min(255, bytes[x + 1] + bytes2[x + 1]);
                    bytes[x + 2] = (byte)Math.Min(255, bytes[x + 2] + bytes2[x + 2]);

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Colour burn per channel: 255 - (255 - a) * 255 / b clamped to 0..255, with b 0 giving 0.
        /// Example: a 200, b 100 gives 115.
        /// </summary>
        public static Bitmap shbxColorBurn(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    byte b = 0;
                    // Each result starts at 0, which is also the value kept when the blend channel
                    // is zero and the division is skipped.
                    if (bytes2[x] != 0)
                    {
                        b = (byte)Math.Min(255, Math.Max(0, 255 - ((255 - bytes[x]) * 255) / bytes2[x]));
                    }

                    byte g = 0;
                    if (bytes2[x + 1] != 0)
                    {
                        g = (byte)Math.Min(255, Math.Max(0, 255 - ((255 - bytes[x + 1]) * 255) / bytes2[x + 1]));
                    }

                    byte r = 0;
                    if (bytes2[x + 2] != 0)
                    {
                        r = (byte)Math.Min(255, Math.Max(0, 255 - ((255 - bytes[x + 2]) * 255) / bytes2[x + 2]));
                    }
                    // All three results are computed into temporaries before any store.
                    bytes[x] = b;
                    bytes[x + 1] = g;
                    bytes[x + 2] = r;

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Linear light: a blend value below 128 burns with 2b (a + 2b - 255, floored), above it
        /// adds 2(b - 128), capped. Example: a 200, b 64 gives 73; a 100, b 64 gives 0; a 100, b
        /// 192 gives 228.
        /// </summary>
        public static Bitmap shbxLinearLight(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Both doubled values fit a byte: 2b is at most 254 below 128, and 2(b - 128)
                    // is at most 254 above.
                    bytes[x] = bytes2[x] < 128 ? oneColorSubtract(bytes[x], (byte)(2 * bytes2[x])) : oneColorAdd(bytes[x], (byte)(2 * (bytes2[x] - 128)));
                    bytes[x + 1] = bytes2[x + 1] < 128 ? oneColorSubtract(bytes[x + 1], (byte)(2 * bytes2[x + 1])) : oneColorAdd(bytes[x + 1], (byte)(2 * (bytes2[x + 1] - 128)));
                    bytes[x + 2] = bytes2[x + 2] < 128 ? oneColorSubtract(bytes[x + 2], (byte)(2 * bytes2[x + 2])) : oneColorAdd(bytes[x + 2], (byte)(2 * (bytes2[x + 2] - 128)));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Vivid light per channel, the same split as oneColorVividLight: colour burn with 2b below
        /// 128, colour dodge with 2(b - 128) above. Example: a 200, b 50 burns with 100 and gives
        /// 115.
        /// </summary>
        public static Bitmap shbxVividLight(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Burn and dodge each guard their own zero divisor, so no channel value can
                    // throw here.
                    bytes[x] = bytes2[x] < 128 ? oneColorColorBurn(bytes[x], (byte)(2 * bytes2[x])) : oneColorColorDodge(bytes[x], (byte)(2 * (bytes2[x] - 128)));
                    bytes[x + 1] = bytes2[x + 1] < 128 ? oneColorColorBurn(bytes[x + 1], (byte)(2 * bytes2[x + 1])) : oneColorColorDodge(bytes[x + 1], (byte)(2 * (bytes2[x + 1] - 128)));
                    bytes[x + 2] = bytes2[x + 2] < 128 ? oneColorColorBurn(bytes[x + 2], (byte)(2 * bytes2[x + 2])) : oneColorColorDodge(bytes[x + 2], (byte)(2 * (bytes2[x + 2] - 128)));
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Pin light: a blend value below 128 gives min(a, 2b), above it max(a, 2(b - 128)).
        /// Example: a 200, b 50 gives 100; a 50, b 200 gives 144.
        /// </summary>
        public static Bitmap shbxPinLight(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Each channel uses the darken or lighten helper, whose ties return the base
                    // value.
                    bytes[x] = bytes2[x] < 128 ? oneColorDarken(bytes[x], (byte)(2 * bytes2[x])) : oneColorLighten(bytes[x], (byte)(2 * (bytes2[x] - 128)));
                    bytes[x + 1] = bytes2[x + 1] < 128 ? oneColorDarken(bytes[x + 1], (byte)(2 * bytes2[x + 1])) : oneColorLighten(bytes[x + 1], (byte)(2 * (bytes2[x + 1] - 128)));
                    bytes[x + 2] = bytes2[x + 2] < 128 ? oneColorDarken(bytes[x + 2], (byte)(2 * bytes2[x + 2])) : oneColorLighten(bytes[x + 2], (byte)(2 * (bytes2[x + 2] - 128)));

                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Hard mix: vivid light is computed per channel and thresholded at 128, so every colour
        /// channel ends as 0 or 255. Example: a 200, b 50 gives vivid light 115 and therefore 0.
        /// </summary>
        public static Bitmap shbxHardMix(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The threshold applies to each channel separately, so results are limited to
                    // the eight fully saturated colours plus black and white combinations.
                    bytes[x] = oneColorVividLight(bytes[x], bytes2[x]) < 128 ? (byte)0 : (byte)255;
                    bytes[x + 1] = oneColorVividLight(bytes[x + 1], bytes2[x + 1]) < 128 ? (byte)0 : (byte)255;
                    bytes[x + 2] = oneColorVividLight(bytes[x + 2], bytes2[x + 2]) < 128 ? (byte)0 : (byte)255;
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
        /// <summary>
        /// Reflect blend per channel: a squared over 255 - b, capped at 255, with b 255 giving 255.
        /// Example: a 100, b 55 gives 50.
        /// </summary>
        public static Bitmap shbxReflect(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // The first argument is the base image, so this one squares the first image's
                    // channel.
                    bytes[x] = oneColorReflect(bytes[x], bytes2[x]);
                    bytes[x + 1] = oneColorReflect(bytes[x + 1], bytes2[x + 1]);
                    bytes[x + 2] = oneColorReflect(bytes[x + 2], bytes2[x + 2]);
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Glow is reflect with the roles swapped: the second image's channel is squared and
        /// divided by the first image's inverse. Example: a 55, b 100 gives 10000 / 200 = 50.
        /// </summary>
        public static Bitmap shbxGlow(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Swapped argument order is the only difference from shbxReflect.
                    bytes[x] = oneColorReflect(bytes2[x], bytes[x]);
                    bytes[x + 1] = oneColorReflect(bytes2[x + 1], bytes[x + 1]);
                    bytes[x + 2] = oneColorReflect(bytes2[x + 2], bytes[x + 2]);
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Phoenix blend: min - max + 255, which equals 255 - |a - b|. Example: 50 and 200 give
        /// 105; equal values give 255.
        /// </summary>
        public static Bitmap shbxPhoenix(this Image sourceImage, Image sourceImage2)
        {
            if ((sourceImage.Width == sourceImage2.Width) && (sourceImage.Height == sourceImage2.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImage);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);
                
                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // min minus max is never positive, so adding 255 keeps the value within
                    // 0..255.
                    bytes[x] = (byte)(Math.Min(bytes[x], bytes2[x]) - Math.Max(bytes[x], bytes2[x]) + 255);
                    bytes[x + 1] = (byte)(Math.Min(bytes[x + 1], bytes2[x + 1]) - Math.Max(bytes[x + 1], bytes2[x + 1]) + 255);
                    bytes[x + 2] = (byte)(Math.Min(bytes[x + 2], bytes2[x + 2]) - Math.Max(bytes[x + 2], bytes2[x + 2]) + 255);
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }

        /// <summary>
        /// Shifts every pixel's HSL saturation by value / 100, clamped to 0..1, and converts back.
        /// Example: value 20 turns saturation 0.5 into 0.7. Grey pixels come out of rgbToHsl with
        /// hue 0, so a positive value moves them toward red.
        /// </summary>
        public static Bitmap shbxSaturation(this Image sourceImage, int value)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                double hue;
                double saturation;
                double luminance;
                // Red, green and blue are passed from offsets 2, 1 and 0, the argument order
                // rgbToHsl expects.
                rgbToHsl(bytes[x + 2], bytes[x + 1], bytes[x], out hue, out saturation, out luminance);

                // x advances by 4, so x % 10 is zero on every twentieth byte: one pixel in five
                // writes a line of RGB and HSL values to the console.
                if (x % 10 == 0)
                {
                    System.Console.WriteLine(bytes[x + 2].ToString() + " " + bytes[x + 1].ToString() + " " + bytes[x].ToString() + " " + hue.ToString() + " " + saturation.ToString() + " " + luminance.ToString());
                }
                // The shift is additive, so the same value raises dull and vivid colours by the
                // same amount before clamping.
                saturation += value / 100.0;
                if (saturation < 0)
                {
                    saturation = 0;
                }

                if (saturation > 1)
                {
                    saturation = 1;
                }
                byte r;
                byte g;
                byte b;
                // Channels are written back at offsets 2, 1 and 0, keeping the BGRA layout; alpha
                // is not touched.
                hslToRgb(hue, saturation, luminance, out r, out g, out b);
                bytes[x + 2] = r;
                bytes[x + 1] = g;
                bytes[x] = b;
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Scales each pixel's HSL saturation by 1 + percentage / 100, clamped to 0..1. Example:
        /// percentage 50 turns 0.4 into 0.6; -100 makes every pixel grey. Unlike shbxSaturation, a
        /// grey pixel keeps saturation 0 and stays grey.
        /// </summary>
        public static Bitmap shbxSaturationPercent(this Image sourceImage, int percentage)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                double hue;
                double saturation;
                double luminance;
                rgbToHsl(bytes[x + 2], bytes[x + 1], bytes[x], out hue, out saturation, out luminance);

                // Multiplication leaves zero saturation at zero whatever the percentage.
                saturation = saturation * (1 + percentage / 100.0);
                if (saturation < 0)
                {
                    saturation = 0;
                }

                if (saturation > 1)
                {
                    saturation = 1;
                }
                byte r;
                byte g;
                byte b;
                hslToRgb(hue, saturation, luminance, out r, out g, out b);
                bytes[x + 2] = r;
                bytes[x + 1] = g;
                bytes[x] = b;
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Blends each channel with a lookup-table value: pp percent of the table and 100 - pp of
        /// the original. pp 0 leaves the image unchanged and pp 100 applies the table fully.
        /// Example: pp 25 and channel 200 give 0.01 * (200 * 75 + 25 * T), where T is the table
        /// entry.
        /// </summary>
        public static Bitmap shbxLUT_ColorScheme1(this Image sourceImage, int pp)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            // pm is the percentage kept from the original, so the two weights always sum to 100.
            int pm = 100 - pp;
            for (int x = 0; x < bytes.Length; x += 4)
            {
                // The table is indexed by the channel's own value and a column of 0, 1 or 2 for
                // blue, green or red, and needs 256 rows.
                bytes[x] = (byte)(0.01 * (bytes[x] * pm + pp * FilterConstants.LUT_ColorScheme1_BGR[bytes[x], 0]));
                bytes[x + 1] = (byte)(0.01 * (bytes[x + 1] * pm + pp * FilterConstants.LUT_ColorScheme1_BGR[bytes[x + 1], 1]));
                bytes[x + 2] = (byte)(0.01 * (bytes[x + 2] * pm + pp * FilterConstants.LUT_ColorScheme1_BGR[bytes[x + 2], 2]));

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Same percentage blend as shbxLUT_ColorScheme1, reading the second table.
        /// </summary>
        public static Bitmap shbxLUT_ColorScheme2(this Image sourceImage, int pp)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            int pm = 100 - pp;
            for (int x = 0; x < bytes.Length; x += 4)
            {
                // Column 0, 1 or 2 selects the blue, green or red curve for the channel value
                // being looked up.
                bytes[x] = (byte)(0.01 * (bytes[x] * pm + pp * FilterConstants.LUT_ColorScheme2_BGR[bytes[x], 0]));
                bytes[x + 1] = (byte)(0.01 * (bytes[x + 1] * pm + pp * FilterConstants.LUT_ColorScheme2_BGR[bytes[x + 1], 1]));
                bytes[x + 2] = (byte)(0.01 * (bytes[x + 2] * pm + pp * FilterConstants.LUT_ColorScheme2_BGR[bytes[x + 2], 2]));

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Same percentage blend as shbxLUT_ColorScheme1, reading the third table.
        /// </summary>
        public static Bitmap shbxLUT_ColorScheme3(this Image sourceImage, int pp)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);
            int pm = 100 - pp;
            for (int x = 0; x < bytes.Length; x += 4)
            {
                bytes[x] = (byte)(0.01 * (bytes[x] * pm + pp * FilterConstants.LUT_ColorScheme3_BGR[bytes[x], 0]));
                bytes[x + 1] = (byte)(0.01 * (bytes[x + 1] * pm + pp * FilterConstants.LUT_ColorScheme3_BGR[bytes[x + 1], 1]));
                bytes[x + 2] = (byte)(0.01 * (bytes[x + 2] * pm + pp * FilterConstants.LUT_ColorScheme3_BGR[bytes[x + 2], 2]));

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Gradient map: each pixel's luma selects one pixel of the second image, whose blue, green
        /// and red replace the original colour. The second image needs at least 256 pixels, and its
        /// first 256 pixels in raster order act as the palette; there is no size check. Alpha comes
        /// from the first image.
        /// </summary>
        public static Bitmap shbxLUTH256(this Image sourceImage, Image sourceImage2, bool inverse)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
            System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan02 = bmpData2.Scan0;
            var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
            Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                // Rec. 709 luma truncated to a whole index 0..255. Example: grey 100 gives 100.
                byte z = (byte)(Math.Truncate(0.2126 * bytes[x + 2] + 0.7152 * bytes[x + 1] + 0.0722 * bytes[x]));
                // inverse maps dark pixels to the end of the palette and light pixels to its
                // start.
                if (inverse)
                {
                    z = (byte)(255 - z);
                }
                // z * 4 is the byte offset of pixel z. Example: luma 100 reads bytes 400 to 402 of
                // the second buffer.
                bytes[x] = bytes2[z * 4];
                bytes[x + 1] = bytes2[z * 4 + 1];
                bytes[x + 2] = bytes2[z * 4 + 2];
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpNew2.UnlockBits(bmpData2);
            bmpNew2.Dispose();
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Applies three per-channel curves from the filter object: B, G and R are indexed by the
        /// current channel value and the result is cast to a byte. Each array needs 256 entries or
        /// the lookup throws. Alpha is unchanged.
        /// </summary>
        public static Bitmap shbxJSONFilter(this Image sourceImage, FilterJSON jsonfilter)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                // Each channel uses only its own curve, so there is no cross-channel mixing.
                bytes[x] = (byte)jsonfilter.B[bytes[x]];
                bytes[x + 1] = (byte)jsonfilter.G[bytes[x + 1]];
                bytes[x + 2] = (byte)jsonfilter.R[bytes[x + 2]];

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Moves each colour channel toward the mean of the three, aiming at a grey of equal
        /// average brightness. Alpha is unchanged.
        /// </summary>
        public static Bitmap shbxDesaturate(this Image sourceImage)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                // The sum of bytes and the divisor are ints, so the fraction is dropped before the
                // value becomes a double. Example: (10, 20, 31) gives 61 / 3 = 20.
                double moyenne = (bytes[x] + bytes[x + 1] + bytes[x + 2]) / 3;

                // Each channel adds the rounded difference between the mean and itself, cast to a
                // byte.
                bytes[x] += (byte)Math.Round(moyenne - bytes[x]);
                bytes[x + 1] += (byte)Math.Round(moyenne - bytes[x + 1]);
                bytes[x + 2] += (byte)Math.Round(moyenne - bytes[x + 2]);
            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Full 3-D colour lookup: a pixel's blue, green and red pick a single pixel of the second
        /// image, whose channels replace the original. The second image therefore needs at least
        /// 2^24 pixels (4096 by 4096 is exactly that) in 32bpp layout. Alpha comes from the first
        /// image.
        /// </summary>
        public static Bitmap shbxCurveFromFile(this Image sourceImage, Image sourceImage2)
        {
            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            Bitmap bmpNew2 = GetArgbCopy(sourceImage2);
            System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImage2.Width, sourceImage2.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan02 = bmpData2.Scan0;
            var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
            Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                // Index = B * 65536 + G * 256 + R, times 4 bytes per pixel. Example: B 1, G 0, R 0
                // gives byte offset 262144; the largest offset, 67108860, still fits an int.
                int pos = (bytes[x] * 256 * 256 + bytes[x + 1] * 256 + bytes[x + 2]) * 4;
                // Channels are read crosswise: the table's red byte at offset 2 becomes the new
                // blue and its blue byte becomes the new red, while green stays green.
                bytes[x] = bytes2[pos + 2];
                bytes[x + 1] = bytes2[pos + 1];
                bytes[x + 2] = bytes2[pos];
            }
            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpNew2.UnlockBits(bmpData2);
            bmpNew2.Dispose();
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Magick.NET version of the mask overlay: both images get a uniform alpha, coeff percent
        /// for masque and 100 - coeff for output, and masque is then added onto output with the
        /// Plus operator. Both arguments are changed in place and output is the object returned.
        /// Example: coeff 30 gives output 70% alpha and masque 30%.
        /// </summary>
        public static MagickImage superposeMasqueTransparentPNGSansTransparence(MagickImage output, MagickImage masque, double coeff = 100.0)
        {
            output.Format = MagickFormat.Pam;
            output.Alpha(AlphaOption.Set);
            // Evaluate with Set overwrites the whole alpha channel with one value, discarding any
            // transparency the output had.
            output.Evaluate(Channels.Alpha, EvaluateOperator.Set, new Percentage(100.0 - coeff));
            masque.Format = MagickFormat.Pam;
            masque.Alpha(AlphaOption.Set);
            // The mask's own transparency is overwritten the same way, so its shape does not limit
            // the overlay; the variant below that uses an alpha mask handles shaped masks.
            masque.Evaluate(Channels.Alpha, EvaluateOperator.Set, new Percentage(coeff));
            // Plus adds the two images channel by channel, with both alpha levels set above.
            output.Composite(masque, CompositeOperator.Plus);
            return output;
        }
        /// <summary>
        /// Bitmap version: a straight linear mix on a 0..255 scale, masque * coeff + output * (255
        /// - coeff), divided by 255. The default 255 yields the mask alone. Example: coeff 51, mask
        /// 255 and output 0 give 51. Alpha is the output's; the mask buffer must be at least as
        /// long as the output buffer.
        /// </summary>
        public static Bitmap superposeMasqueTransparentPNGSansTransparence(this Image output, Image masque, double coeff = 255.0)
        {
            Bitmap bmpNew = GetArgbCopy(output);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, output.Width, output.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            Bitmap bmpNew2 = GetArgbCopy(masque);
            System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, masque.Width, masque.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan02 = bmpData2.Scan0;
            var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
            Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

            for (int x = 0; x < bytes.Length; x += 4)
            {
                double rCoeff = coeff;// we could use a different coeef for each chanel but for those purpose we wont
                double rInvCoeff = 255.0 - rCoeff;

                // The two weights sum to 255, so the weighted sum divided by 255 stays within
                // 0..255 for coeff between 0 and 255.
                bytes[x] = (byte)(((bytes2[x] * rCoeff) + bytes[x] * rInvCoeff) / 255.0);
                bytes[x + 1] = (byte)(((bytes2[x + 1] * rCoeff) + bytes[x + 1] * rInvCoeff) / 255.0);
                bytes[x + 2] = (byte)(((bytes2[x + 2] * rCoeff) + bytes[x + 2] * rInvCoeff) / 255.0);

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpNew2.UnlockBits(bmpData2);
            bmpNew2.Dispose();
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Composites a mask over output by coeff, then uses the mask's original alpha to choose
        /// between that mix and photo. Where the mask is opaque the mix shows; where it is
        /// transparent the photo shows. masque is changed in place and returned, photo and output
        /// are only copied, and all temporaries are disposed before returning.
        /// </summary>
        public static MagickImage superposeMasqueTransparentPNGAvecTransparence(MagickImage output, MagickImage masque, MagickImage photo, double coeff = 100.0)
        {
            MagickImage photo2 = new MagickImage(photo);
            // The copy is taken before masque is converted on the lines below, so it still carries
            // the caller's format and alpha.
            MagickImage masqueAlpha = new MagickImage(masque);
            // A copy that is not already Pam has its alpha set fully opaque, so the mask built
            // from it covers the whole image and photo does not show through.
            if (!masqueAlpha.Format.Equals(MagickFormat.Pam))
            {
                masqueAlpha.Format = MagickFormat.Pam;
                masqueAlpha.Alpha(AlphaOption.Set);
                masqueAlpha.Evaluate(Channels.Alpha, EvaluateOperator.Set, new Percentage(100.0));

            }
            // From here masque's alpha is overwritten with coeff, which is why its original alpha
            // was saved in masqueAlpha first.
            masque.Format = MagickFormat.Pam;
            masque.Alpha(AlphaOption.Set);
            masque.Evaluate(Channels.Alpha, EvaluateOperator.Set, new Percentage(coeff));
            // Output is copied so the caller's image keeps its own alpha.
            MagickImage altOutput = new MagickImage(output);
            altOutput.Format = MagickFormat.Pam;
            altOutput.Alpha(AlphaOption.Set);
            altOutput.Evaluate(Channels.Alpha, EvaluateOperator.Set, new Percentage(100.0 - coeff));
            // masque now holds the coeff-weighted mix of mask and output, the same mix the method
            // above produces.
            masque.Composite(altOutput, CompositeOperator.Plus);
            // Separate yields one grey image per channel; the alpha one becomes a weight map that
            // is white where the mask was opaque.
            MagickImage maskColor = (MagickImage)masqueAlpha.Separate(Channels.Alpha).First();
            MagickImage toInvert = new MagickImage(maskColor);
            // Setting every channel to 100% makes a white image the same size as the weight map.
            toInvert.Evaluate(Channels.All, EvaluateOperator.Set, new Percentage(100.0));
            // White minus the weight map by Difference gives the inverted weights, white where the
            // mask was transparent.
            toInvert.Composite(maskColor, CompositeOperator.Difference);
            // Multiplying keeps the mix only where the mask was opaque.
            masque.Composite(maskColor, CompositeOperator.Multiply);
            // Multiplying keeps the photo only where the mask was transparent.
            photo2.Composite(toInvert, CompositeOperator.Multiply);
            // The two complementary parts are added, so every pixel is a weighted share of mix and
            // photo.
            masque.Composite(photo2, CompositeOperator.Plus);
            photo2.Dispose();
            masqueAlpha.Dispose();
            altOutput.Dispose();
            maskColor.Dispose();
            toInvert.Dispose();
            return masque;
        }

        /// <summary>
        /// Bitmap version: each channel is first mixed from mask and output by coeff on a 0..255
        /// scale, then that mix is blended with photo by the mask's own alpha. Mask alpha 255 shows
        /// the mix and 0 shows the photo. Mask and photo buffers must be at least as long as the
        /// output buffer, and alpha is the output's.
        /// </summary>
        public static Bitmap superposeMasqueTransparentPNGAvecTransparence(this Image output, Image masque, Image photo, double coeff = 255.0)
        {
            Bitmap bmpNew = GetArgbCopy(output);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, output.Width, output.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            Bitmap bmpNew2 = GetArgbCopy(masque);
            System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, masque.Width, masque.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan02 = bmpData2.Scan0;
            var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
            Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

            Bitmap bmpNew3 = GetArgbCopy(photo);
            System.Drawing.Imaging.BitmapData bmpData3 = bmpNew3.LockBits(new Rectangle(0, 0, photo.Width, photo.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan03 = bmpData3.Scan0;
            var bytes3 = new byte[bmpData3.Stride * bmpNew3.Height];
            Marshal.Copy(Scan03, bytes3, 0, bytes3.Length);



            // All three buffers are read at the same offset x, so the three images are expected to
            // share pixel dimensions.
            for (int x = 0; x < bytes.Length; x += 4)
            {
                double rCoeff = coeff;// we could use a different coeef for each chanel but for those purpose we wont
                double rInvCoeff = 255.0 - rCoeff;

                // The mask's alpha is read before any channel is written; it lives in the mask
                // buffer, which this loop never modifies.
                double maskAlpha = bytes2[x + 3];
                double inverseMaskAlpha = 255.0 - maskAlpha;

                // The first mix is truncated to a byte before the second blend. Example: coeff 255
                // makes newB equal the mask's blue.
                byte newB = (byte)(((bytes2[x] * rCoeff) + bytes[x] * rInvCoeff) / 255.0);
                byte newBTrame = bytes3[x];
                // Example: newB 200, mask alpha 128, photo blue 0 give (200 * 128 + 0 * 127) / 255
                // = 100.
                bytes[x] = (byte)((newB * maskAlpha + newBTrame * inverseMaskAlpha) / 255.0);

                byte newG = (byte)(((bytes2[x + 1] * rCoeff) + bytes[x + 1] * rInvCoeff) / 255.0);
                byte newGTrame = bytes3[x + 1];
                bytes[x + 1] = (byte)((newG * maskAlpha + newGTrame * inverseMaskAlpha) / 255.0);

                byte newR = (byte)(((bytes2[x + 2] * rCoeff) + bytes[x + 2] * rInvCoeff) / 255.0);
                byte newRTrame = bytes3[x + 2];
                bytes[x + 2] = (byte)((newR * maskAlpha + newRTrame * inverseMaskAlpha) / 255.0);

            }

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpNew2.UnlockBits(bmpData2);
            bmpNew3.UnlockBits(bmpData3);
            bmpNew2.Dispose();
            bmpNew3.Dispose();
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Keys a fixed green-screen colour out of the source and replaces it with the background,
        /// which is first resized to the source size so both buffers share one pixel grid. Returns
        /// a new Bitmap; the caller's images are not modified.
        /// </summary>
        public static Bitmap shbxChromaKey(this Image sourceImage, Image backgroundImage)
        {
            // The parameter is reassigned to the resized copy, and only that copy is disposed at
            // the end, not the caller's image.
            backgroundImage = ResizeImage(backgroundImage, sourceImage.Size.Width, sourceImage.Size.Height);

            Bitmap bmpNew = GetArgbCopy(sourceImage);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan0 = bmpData.Scan0;
            var bytes = new byte[bmpData.Stride * bmpNew.Height];
            Marshal.Copy(Scan0, bytes, 0, bytes.Length);

            Bitmap bmpNew2 = GetArgbCopy(backgroundImage);
            System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, backgroundImage.Width, backgroundImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Scan02 = bmpData2.Scan0;
            var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
            Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

            double hue = 0.3888888888888889;
            double saturation = 0.7166666669999999;
            double value = 0.43748024;
            byte bbb;
            byte ggg;
            byte rrr;
            HSV2RGB(hue, saturation, value, out rrr, out ggg, out bbb);
            rrr = 49;
            ggg = 125;
            bbb = 16;
            ColorWheelKey c;
            // Acceptance half-angle of 80 degrees; through RGB2ColorWheelKey this gives a cone
            // slope of 85 and a reciprocal slope of 2 in the 1/16 fixed point chromaKey uses.
            RGB2ColorWheelKey(rrr, ggg, bbb, 80, out c);
            // Noise level 20 fully replaces any pixel within a squared distance of 400 from the
            // key; nci 4 matches the four-byte layout from GetArgbCopy, and width and height come
            // from the source, which the resized background matches.
            chromaKey(ref bytes, bytes2, c, 20, sourceImage.Width, sourceImage.Height, 4, false);

            Marshal.Copy(bytes, 0, Scan0, bytes.Length);

            bmpNew.UnlockBits(bmpData);
            bmpNew2.UnlockBits(bmpData2);
            bmpNew2.Dispose();
            // Disposes the resized copy made at the start, which this method owns.
            backgroundImage.Dispose();
            bmpData = null;
            bytes = null;

            return bmpNew;
        }

        /// <summary>
        /// Blends a user image with a brand image of the same size, channel by channel, in three
        /// stages: an overlay-style mix driven by the brand value, then a pp1 percent return toward
        /// the original user pixel, then a pp2 percent fade toward the brand pixel. Example: user
        /// 100, brand 200, pp1 50, pp2 0 gives 187, then 143, then 143.
        /// </summary>
        public static Bitmap shbxMosaizer(this Image sourceImageUser, Image sourceImageBrand, int pp1, int pp2)
        {
            if ((sourceImageUser.Width == sourceImageBrand.Width) && (sourceImageUser.Height == sourceImageBrand.Height))
            {
                Bitmap bmpNew = GetArgbCopy(sourceImageUser);
                System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(new Rectangle(0, 0, sourceImageUser.Width, sourceImageUser.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan0 = bmpData.Scan0;
                var bytes = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytes, 0, bytes.Length);

                Bitmap bmpNew2 = GetArgbCopy(sourceImageBrand);
                System.Drawing.Imaging.BitmapData bmpData2 = bmpNew2.LockBits(new Rectangle(0, 0, sourceImageBrand.Width, sourceImageBrand.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr Scan02 = bmpData2.Scan0;
                var bytes2 = new byte[bmpData2.Stride * bmpNew2.Height];
                Marshal.Copy(Scan02, bytes2, 0, bytes2.Length);

                // A second snapshot of the unmodified user pixels is needed because bytes is
                // overwritten in place during the loop and the pp1 stage must mix with the
                // original value.
                var bytesTemp = new byte[bmpData.Stride * bmpNew.Height];
                Marshal.Copy(Scan0, bytesTemp, 0, bytesTemp.Length);


                for (int x = 0; x < bytes.Length; x += 4)
                {
                    // Dark brand values multiply: 2 * a * b / 256, dividing by 256 here. Example:
                    // a 100, b 100 gives 78.
                    if (bytes2[x] < 128)
                    {
                        bytes[x] = (byte)(2.0 * (bytes[x] * bytes2[x] / 256.0));
                    }
                    else
                    {
                        // Light brand values screen: 255 - (255 - 2(b - 128)) * (255 - a) / 255.
                        // Example: a 100, b 200 gives 255 - 111 * 155 / 255 = 187.
                        bytes[x] = (byte)(255.0 - (255.0 - 2 * (bytes2[x] - 128.0)) * (255.0 - bytes[x]) / 255.0);
                    }

                    // pp1 percent is converted to a 0..255 weight on the original user pixel; pp1
                    // 100 restores the original and pp1 0 keeps the blended value.
                    double myOpacityLevel = pp1 * 255.0 / 100.0;
                    double othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x] = (byte)((((bytes[x] * othOpacityLevel) + (bytesTemp[x] * myOpacityLevel)) / 255.0));

                    // pp2 percent is the weight on the brand pixel in the last stage; pp2 100
                    // returns the brand image unchanged and pp2 0 leaves the previous result.
                    myOpacityLevel = pp2 * 255.0 / 100.0;
                    othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x] = (byte)((((bytes[x] * othOpacityLevel) + (bytes2[x] * myOpacityLevel)) / 255.0));





                    if (bytes2[x + 1] < 128)
                    {
                        bytes[x + 1] = (byte)(2.0 * (bytes[x + 1] * bytes2[x + 1] / 256.0));
                    }
                    else
                    {
                        bytes[x + 1] = (byte)(255.0 - (255.0 - 2 * (bytes2[x + 1] - 128.0)) * (255.0 - bytes[x + 1]) / 255.0);
                    }
                    myOpacityLevel = pp1 * 255.0 / 100.0;
                    othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x + 1] = (byte)((((bytes[x + 1] * othOpacityLevel) + (bytesTemp[x + 1] * myOpacityLevel)) / 255.0));

                    myOpacityLevel = pp2 * 255.0 / 100.0;
                    othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x + 1] = (byte)((((bytes[x + 1] * othOpacityLevel) + (bytes2[x + 1] * myOpacityLevel)) / 255.0));





                    if (bytes2[x + 2] < 128)
                    {
                        bytes[x + 2] = (byte)(2.0 * (bytes[x + 2] * bytes2[x + 2] / 256.0));
                    }
                    else
                    {
                        bytes[x + 2] = (byte)(255.0 - (255.0 - 2 * (bytes2[x + 2] - 128.0)) * (255.0 - bytes[x + 2]) / 255.0);
                    }
                    myOpacityLevel = pp1 * 255.0 / 100.0;
                    othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x + 2] = (byte)((((bytes[x + 2] * othOpacityLevel) + (bytesTemp[x + 2] * myOpacityLevel)) / 255.0));

                    myOpacityLevel = pp2 * 255.0 / 100.0;
                    othOpacityLevel = 255.0 - myOpacityLevel;
                    bytes[x + 2] = (byte)((((bytes[x + 2] * othOpacityLevel) + (bytes2[x + 2] * myOpacityLevel)) / 255.0));
                }

                Marshal.Copy(bytes, 0, Scan0, bytes.Length);

                bmpNew.UnlockBits(bmpData);
                bmpNew2.UnlockBits(bmpData2);
                bmpNew2.Dispose();
                bmpData = null;
                bytes = null;

                return bmpNew;
            }
            return null;
        }
    }
}
