using System;

namespace MosaicManagerServer
{
    /// <summary>
    /// Courbes d'un filtre : pour chaque valeur (0-255) d'un canal, sa nouvelle valeur.
    /// </summary>
    [Serializable]
    public class FilterJSON
    {
        public int[] R { get; set; }
        public int[] G { get; set; }
        public int[] B { get; set; }
    }
}
