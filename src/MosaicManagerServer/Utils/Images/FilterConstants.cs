using System;

namespace MosaicManagerServer
{
    /// <summary>
    /// Tables de couleurs (valeur 0-255, canal B G R) des filtres shbxLUT_ColorScheme1, 2 et 3.
    /// </summary>
    public static class FilterConstants
    {
        // chaud : bleu baissé, rouge relevé
        public static readonly int[,] LUT_ColorScheme1_BGR = Curves(0.85, 1.0, 1.15);
        // froid : bleu relevé, rouge baissé
        public static readonly int[,] LUT_ColorScheme2_BGR = Curves(1.15, 1.0, 0.85);
        // vintage : contraste adouci, tons verts et rouges relevés
        public static readonly int[,] LUT_ColorScheme3_BGR = Curves(0.9, 1.05, 1.1);

        private static int[,] Curves(double blue, double green, double red)
        {
            var lut = new int[256, 3];
            for (int v = 0; v < 256; v++)
            {
                lut[v, 0] = Math.Min(255, (int)Math.Round(255 * Math.Pow(v / 255.0, 1 / blue)));
                lut[v, 1] = Math.Min(255, (int)Math.Round(255 * Math.Pow(v / 255.0, 1 / green)));
                lut[v, 2] = Math.Min(255, (int)Math.Round(255 * Math.Pow(v / 255.0, 1 / red)));
            }
            return lut;
        }
    }
}
