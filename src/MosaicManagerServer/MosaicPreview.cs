using System;
using System.IO;
using ImageMagick;
using Serialization;

namespace MosaicManagerServer
{
    public class MosaicPreview
    {
        /// <summary>
        /// Nom du fichier qui correspond au Overlay.
        /// </summary>
        public const string Overlay = "Overlay.jpg";

        /// <summary>
        /// Nom du fichier qui correspond à l'ensemble des tuiles du mosaic overlay.
        /// </summary>
        public const string Pictures = "Pictures.jpg";

        /// <summary>
        /// Premier masque.
        /// </summary>
        public int Parameter1 { get; set; }

        /// <summary>
        /// Second masque.
        /// </summary>
        public int Parameter2 { get; set; }

        /// <summary>
        /// Le nom de l'évènement en cours.
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Le nombre de lignes.
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// Le nombre de colonnes.
        /// </summary>
        public int Columns { get; set; }

        /// <summary>
        /// Le chemin d'accès au prévisualisateur. Ce dossier est contenu dans l'évènement.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// Le chemin d'accès au Overlay.
        /// </summary>
        public string PathToOverlay { get; set; }

        public static string pathTo1 = Path.Combine(Constants.simulationPixDirectory, "1.jpg");
        public static string pathTo2 = Path.Combine(Constants.simulationPixDirectory, "2.jpg");
        public static string pathTo3 = Path.Combine(Constants.simulationPixDirectory, "3.jpg");
        public static string pathTo4 = Path.Combine(Constants.simulationPixDirectory, "4.jpg");
        public static string pathTo5 = Path.Combine(Constants.simulationPixDirectory, "5.jpg");
        public static string pathTo6 = Path.Combine(Constants.simulationPixDirectory, "6.jpg");
        public static string pathTo7 = Path.Combine(Constants.simulationPixDirectory, "7.jpg");
        public static string pathTo8 = Path.Combine(Constants.simulationPixDirectory, "8.jpg");
        public static string pathTo9 = Path.Combine(Constants.simulationPixDirectory, "9.jpg");
        public static string pathTo10 = Path.Combine(Constants.simulationPixDirectory, "10.jpg");

        /// <summary>
        /// Créé un mosaic overlay.
        /// </summary>
        /// <param name="p1">Premier masque.</param>
        /// <param name="p2">Second masque.</param>
        /// <param name="name">Le nom de l'évènement en cours.</param>
        /// <param name="rows">Le nombre de lignes.</param>
        /// <param name="columns">Le nombre de colonnes.</param>
        public MosaicPreview(string name, int p1, int p2, int rows, int columns)
        {
            EventName = name;
            Rows = rows;
            Columns = columns;
            Parameter1 = p1;
            Parameter2 = p2;

            ensureInside(Constants.mosaicDirectory, Path.Combine(Constants.mosaicDirectory, EventName));
            PathToOverlay = Path.Combine(Constants.mosaicDirectory, EventName, Overlay);
            Folder = Path.Combine(Constants.mosaicDirectory, EventName, Constants.preview);
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            if (!File.Exists(Path.Combine(Folder, Overlay)))
            {
                createMiniOverlay();
            }
            if (!File.Exists(Path.Combine(Folder, Pictures)))
            {
                createPictures();
            }
        }

        /// <summary>
        /// Créé un mosaic overlay.
        /// </summary>
        /// <param name="p1">Premier masque.</param>
        /// <param name="p2">Second masque.</param>
        /// <param name="name">Le nom de l'évènement en cours.</param>
        /// <param name="rows">Le nombre de lignes.</param>
        /// <param name="columns">Le nombre de colonnes.</param>
        /// <param name="pathToOverlay">Le chemin d'accès au Overlay.</param>
        public MosaicPreview(string name, int p1, int p2, int rows, int columns, string pathToOverlay)
        {
            EventName = name;
            Rows = rows;
            Columns = columns;
            Parameter1 = p1;
            Parameter2 = p2;

            PathToOverlay = pathToOverlay;

            ensureInside(Constants.mosaicDirectory, Path.Combine(Constants.mosaicDirectory, EventName));
            Folder = Path.Combine(Constants.mosaicDirectory, EventName, Constants.preview);
            if (!isThereAtLeastOnePictureToMakeThePreview())
            {
                SendResponse.iWillCopyPixForSimulation();
            }
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            if (!File.Exists(Path.Combine(Folder, Overlay)))
            {
                createMiniOverlay();
            }
            if (!File.Exists(Path.Combine(Folder, Pictures)))
            {
                createPictures();
            }
        }

        /// <summary>
        /// Vérifie que le chemin reste dans son dossier de base.
        /// </summary>
        internal static void ensureInside(string baseFolder, string path)
        {
            string root = Path.GetFullPath(Path.Combine(baseFolder, "."));
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path is outside of its base folder.");
            }
        }

        /// <summary>
        /// Crée une image minimale du overlay pour ne pas avoir à l'ouvrir en grand volume à chaque fois.
        /// </summary>
        private void createMiniOverlay()
        {
            int targetSize = (1920 / Columns) * Columns;

            MagickImage OverlayImage = new MagickImage(PathToOverlay);
            int Width = (int)OverlayImage.Width;
            int Height = (int)OverlayImage.Height;

            int newWidth = targetSize;
            int newHeight = (int)(targetSize * Height * 1.0 / Width);

            MagickImage PreviewOverlay = FilteredImage.ResizeImage(OverlayImage, newWidth, newHeight);

            PreviewOverlay.Write(Path.Combine(Folder, Overlay));
            PreviewOverlay.Dispose();
        }

        /// <summary>
        /// Cette fonction regarde s'il y a des images.
        /// Si oui, il est alors possible de générer la prévisualisation.
        /// </summary>
        /// <returns>Vrai s'il y a au moins une image.</returns>
        private bool isThereAtLeastOnePictureToMakeThePreview()
        {
            return File.Exists(pathTo1) ||
                File.Exists(pathTo2) ||
                File.Exists(pathTo3) ||
                File.Exists(pathTo4) ||
                File.Exists(pathTo5) ||
                File.Exists(pathTo6) ||
                File.Exists(pathTo7) ||
                File.Exists(pathTo8) ||
                File.Exists(pathTo9) ||
                File.Exists(pathTo10);
        }

        /// <summary>
        /// Modifie les compteurs de lignes / colonnes. 
        /// </summary>
        /// <param name="row">Le numéro de ligne.</param>
        /// <param name="column">Le numéro de colonne.</param>
        private void plusOneRowColumn(ref int row, ref int column)
        {
            column++;
            if (column >= Columns)
            {
                row++;
                column = 0;
            }
        }

        /// <summary>
        /// Méthode qui crée un carrelage et l'ajoute au fond.
        /// </summary>
        /// <param name="background">Le fond.</param>
        /// <param name="tilePath">Le chemin d'accès à la tuile en cours.</param>
        /// <param name="row">Le numéro de ligne en cours.</param>
        /// <param name="column">Le numéro de colonne en cours.</param>
        /// <param name="pieceWidth">La largeur de la pièce en cours.</param>
        /// <param name="pieceHeight">La hauteur de la pièce en cours.</param>
        private void createAndAddOneTile(ref MagickImage background, string tilePath, int row, int column, int pieceWidth, int pieceHeight)
        {
            MagickImage tile = new MagickImage(tilePath);
            tile = FilteredImage.ResizeImage(tile, pieceWidth, pieceHeight);

            background.Composite(tile, column * pieceWidth, row * pieceHeight, CompositeOperator.Replace);

            tile.Dispose();
        }

        /// <summary>
        /// Méthode qui crée un carrelage ignoré et l'ajoute au fond.
        /// </summary>
        /// <param name="background">Le fond.</param>
        /// <param name="row">Le numéro de ligne en cours.</param>
        /// <param name="column">Le numéro de colonne en cours.</param>
        /// <param name="pieceWidth">La largeur de la pièce en cours.</param>
        /// <param name="pieceHeight">La hauteur de la pièce en cours.</param>
        private void createAndAddOneIgnoredTile(ref MagickImage background, int row, int column, int pieceWidth, int pieceHeight)
        {
            MagickImage blackTile = new MagickImage(MagickColors.Black, (uint)pieceWidth, (uint)pieceHeight);
            background.Composite(blackTile, column * pieceWidth, row * pieceHeight, CompositeOperator.Replace);

            blackTile.Dispose();
        }

        /// <summary>
        /// Crée l'image contenant toutes les tuiles.
        /// </summary>
        private void createPictures()
        {
            try
            {
                MagickImage miniOverlay = new MagickImage(Path.Combine(Folder, Overlay));

                int BackgroundWidth = (int)miniOverlay.Width;
                int BackgroundHeight = (int)miniOverlay.Height;
                miniOverlay.Dispose();

                MagickImage background = new MagickImage(MagickColors.Black, (uint)BackgroundWidth, (uint)BackgroundHeight);

                int pieceWidth = BackgroundWidth / Columns;
                int pieceHeight = BackgroundHeight / Rows;

                if (Directory.Exists(Constants.simulationPixDirectory))
                {
                    DirectoryInfo d = new DirectoryInfo(Constants.simulationPixDirectory);
                    int row = 0;
                    int column = 0;
                    while (row < Rows)
                    {
                        FileInfo[] availableFiles = d.GetFiles("*.jpg");
                        if (availableFiles.Length == 0)
                        {
                            break;
                        }
                        foreach (FileInfo f in availableFiles)
                        {
                            if (File.Exists(Path.Combine(Constants.mosaicDirectory, EventName, Constants.tilesDirectory, Constants.ignoredDirectory,
                                $"C{column + 1}R{row + 1}.txt")))
                            {
                                createAndAddOneIgnoredTile(ref background, row, column, pieceWidth, pieceHeight);
                            }
                            else
                            {
                                createAndAddOneTile(ref background, f.FullName, row, column, pieceWidth, pieceHeight);
                            }
                            plusOneRowColumn(ref row, ref column);
                            if (row >= Rows)
                            {
                                break;
                            }
                        }
                    }
                }

                background.Write(Path.Combine(Folder, Pictures));
                background.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// La fonction principale de cette classe qui permet de faire la prévisualisation du overlay.
        /// </summary>
        /// <returns>Le mosaic overlay avec ses tuiles et le filtrage.</returns>
        public byte[] simulate()
        {
            MagickImage OverlayImage = new MagickImage(Path.Combine(Folder, Overlay));
            MagickImage Photo = new MagickImage(Path.Combine(Folder, Pictures));
            MagickImage mask = new MagickImage(Photo);
            MagickImage CopyPhoto = new MagickImage(Photo);

            mask.Composite(OverlayImage, CompositeOperator.HardLight);

            Photo = FilteredImage.superposeMasqueTransparentPNGSansTransparence(Photo, mask, Parameter1);
            OverlayImage = FilteredImage.superposeMasqueTransparentPNGAvecTransparence(Photo, OverlayImage, CopyPhoto, Parameter2);

            var bytes = OverlayImage.ToByteArray(MagickFormat.Jpeg);
            OverlayImage.Dispose();
            Photo.Dispose();
            mask.Dispose();
            CopyPhoto.Dispose();
            return bytes;
        }
    }
}
