using System;
using System.IO;
using ImageMagick;
using Serialization;

namespace MosaicManagerServer
{
    public class MosaicSimulation : IDisposable
    {
        /// <summary>
        /// L'image de simulation que l'on crée.
        /// </summary>
        public MagickImage Simulation { get; set; }

        /// <summary>
        /// Le calque.
        /// </summary>
        public MagickImage Overlay { get; set; }

        /// <summary>
        /// Le dossier qui contient les tuiles.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// Le nombre de lignes.
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// Le nombre de colonnes.
        /// </summary>
        public int Columns { get; set; }

        /// <summary>
        /// Le premier masque.
        /// </summary>
        public int Parameter1 { get; set; }

        /// <summary>
        /// Le second masque.
        /// </summary>
        public int Parameter2 { get; set; }

        /// <summary>
        /// Le chemin d'accès au calque.
        /// </summary>
        public string OverlayPath { get; set; }

        /// <summary>
        /// S'il y a un arrière plan temporaire.
        /// </summary>
        public MagickImage Base { get; set; }

        /// <summary>
        /// Crée une simulation.
        /// </summary>
        /// <param name="overlayPath">Le chemin vers le calque.</param>
        /// <param name="folder">Le dossier des tuiles.</param>
        /// <param name="rows">Le nombre de lignes.</param>
        /// <param name="columns">Le nombre de colonnes.</param>
        /// <param name="p1">Premier masque.</param>
        /// <param name="p2">Second masque.</param>
        public MosaicSimulation(string overlayPath, string folder, int rows, int columns, int p1, int p2)
        {
            OverlayPath = overlayPath;
            Simulation = new MagickImage(OverlayPath);
            Folder = folder;
            Rows = rows;
            Columns = columns;
            Parameter1 = p1;
            Parameter2 = p2;
            Base = null;
            if (!Directory.Exists(Constants.simulationsDirectory))
            {
                Directory.CreateDirectory(Constants.simulationsDirectory);
            }
        }

        /// <summary>
        /// Crée une simulation.
        /// </summary>
        /// <param name="overlayPath">Le chemin vers le calque.</param>
        /// <param name="folder">Le dossier des tuiles.</param>
        /// <param name="rows">Le nombre de lignes.</param>
        /// <param name="columns">Le nombre de colonnes.</param>
        /// <param name="p1">Premier masque.</param>
        /// <param name="p2">Second masque.</param>
        /// <param name="baseOverlay">Le chemin d'accès où l'on sauvegarde l'arrière plan temporaire.</param>
        public MosaicSimulation(string overlayPath, string folder, int rows, int columns, int p1, int p2, string baseOverlay)
        {
            OverlayPath = overlayPath;
            Simulation = new MagickImage(OverlayPath);
            Folder = folder;
            Rows = rows;
            Columns = columns;
            Parameter1 = p1;
            Parameter2 = p2;
            if (baseOverlay.Equals(string.Empty))
            {
                Base = new MagickImage(MagickColors.Black, Simulation.Width, Simulation.Height);
            }
            else
            {
                Base = new MagickImage(baseOverlay);
            }
            if (!Directory.Exists(Constants.simulationsDirectory))
            {
                Directory.CreateDirectory(Constants.simulationsDirectory);
            }
        }

        /// <summary>
        /// Ajoute la tuile au fond.
        /// </summary>
        /// <param name="piece">La tuile.</param>
        /// <param name="x">La position en X.</param>
        /// <param name="y">La position en Y.</param>
        /// <param name="pieceWidth">La largeur de la tuile.</param>
        /// <param name="pieceHeight">La hauteur de la tuile.</param>
        private void addAPiece(MagickImage piece, int x, int y, int pieceWidth, int pieceHeight)
        {
            if (Base != null)
            {
                Base.Composite(piece, x, y, CompositeOperator.Replace);
            }
            else
            {
                if (Simulation != null)
                {
                    Simulation.Composite(piece, x, y, CompositeOperator.Replace);
                }
            }
        }

        /// <summary>
        /// Extrait un rectangle de la simulation.
        /// </summary>
        /// <param name="X">La position en X.</param>
        /// <param name="Y">La position en Y.</param>
        /// <param name="cropWidth">La longueur du rectangle.</param>
        /// <param name="cropHeight">La hauteur du rectangle.</param>
        /// <returns>La pièce de la simulation à l'endroit choisi.</returns>
        public MagickImage extractPart(int X, int Y, int cropWidth, int cropHeight)
        {
            MagickImage OverlayCopy = new MagickImage(Simulation);

            MagickGeometry cropRectangle = new MagickGeometry(X, Y, (uint)cropWidth, (uint)cropHeight);
            OverlayCopy.ResetPage();
            OverlayCopy.Crop(cropRectangle);
            return OverlayCopy;
        }

        /// <summary>
        /// Modifie les compteurs de lignes et de colonnes pour parcourir l'image.
        /// </summary>
        /// <param name="row">La ligne en cours.</param>
        /// <param name="column">La colonne en cours.</param>
        public void plusOneRowColumn(ref int row, ref int column)
        {
            column++;
            if (column >= Columns)
            {
                row++;
                column = 0;
            }
        }

        /// <summary>
        /// Créé l'image de simulation.
        /// </summary>
        /// <returns>Le chemin d'accès à la prévisualisation.</returns>
        public string createSimulation()
        {
            int pieceWidth = (int)Simulation.Width / Columns;
            int pieceHeight = (int)Simulation.Height / Rows;

            if (Directory.Exists(Folder))
            {
                DirectoryInfo d = new DirectoryInfo(Folder);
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
                        if (File.Exists(Path.Combine(SendResponse.TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory,
                            $"C{column + 1}R{row + 1}.txt")))
                        {
                            createAndAddOneIgnoredTile(row, column, pieceWidth, pieceHeight);
                        }
                        else
                        {
                            createAndAddOneTile(f.FullName, row, column, pieceWidth, pieceHeight);
                        }

                        plusOneRowColumn(ref row, ref column);
                        if (row >= Rows)
                        {
                            break;
                        }
                    }
                }

                string result = Path.Combine(Constants.simulationsDirectory, "Simulation_" + SendResponse.TheEvent.Name + Path.GetExtension(OverlayPath));
                ensureInside(Constants.simulationsDirectory, result);
                if (File.Exists(result))
                {
                    File.Delete(result);
                }
                Simulation.Write(result);
                return result;
            }
            return $"The folder {Folder} does not exist.";
        }

        /// <summary>
        /// Créé une simulation mais s'il y a des pièces déjà collées, elle prend en compte.
        /// </summary>
        /// <returns>Le chemin d'accès à la simulation.</returns>
        public string createSimulationWithItsTiles()
        {
            int pieceWidth = 0;
            int pieceHeight = 0;
            if (Base == null)
            {
                var image = new MagickImage(SendResponse.TheEvent.Background);
                pieceWidth = (int)image.Width / Columns;
                pieceHeight = (int)image.Height / Rows;
                image.Dispose();
            }
            else
            {
                pieceWidth = (int)Base.Width / Columns;
                pieceHeight = (int)Base.Height / Rows;
            }
            if (Directory.Exists(Folder))
            {
                DirectoryInfo dinfo = new DirectoryInfo(Folder);
                FileInfo[] files = dinfo.GetFiles("*.jpg");
                foreach (FileInfo file in files)
                {
                    var res = FolderWatcher.extractColumnAndRowFromName(file.Name);
                    if (res.Item1)
                    {
                        addJustOneTile(file.FullName, res.Item2.Item2, res.Item2.Item1, pieceWidth, pieceHeight);
                    }
                }

                string WhereToSaveIgnoredTile = Path.Combine(SendResponse.TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory);

                if (Directory.Exists(WhereToSaveIgnoredTile))
                {
                    DirectoryInfo dinfo2 = new DirectoryInfo(WhereToSaveIgnoredTile);
                    FileInfo[] files2 = dinfo2.GetFiles("*.txt");

                    foreach (FileInfo file in files2)
                    {
                        var res = FolderWatcher.extractColumnAndRowFromName(file.Name);
                        if (res.Item1)
                        {
                            createAndAddOneIgnoredTile(res.Item2.Item2, res.Item2.Item1, pieceWidth, pieceHeight);
                        }
                    }
                }

                string result = Path.Combine(Constants.simulationsDirectory, "Simulation_CurrentState_" + SendResponse.TheEvent.Name + ".jpg");
                ensureInside(Constants.simulationsDirectory, result);
                if (File.Exists(result))
                {
                    File.Delete(result);
                }
                (Base ?? Simulation).Write(result);
                return result;
            }
            this.Dispose();
            return $"The folder {Folder} does not exist.";
        }

        /// <summary>
        /// Créé un nouvel arrière plan si besoin et sauvegarde les images sur le disque.
        /// </summary>
        /// <param name="currentSize">La taille du spiral flow en cours.</param>
        /// <returns>Le chemin d'accès à la simulation en cours.</returns>
        public string createANewBackgroundForNextStepWithTiles(int currentSize)
        {
            int pieceWidth = 0;
            int pieceHeight = 0;
            if (Base == null)
            {
                var image = new MagickImage(SendResponse.TheEvent.Background);
                pieceWidth = (int)image.Width / Columns;
                pieceHeight = (int)image.Height / Rows;
                image.Dispose();
            }
            else
            {
                pieceWidth = (int)Base.Width / Columns;
                pieceHeight = (int)Base.Height / Rows;
            }

            ensureInside(Constants.mosaicDirectory, Path.Combine(Constants.mosaicDirectory, SendResponse.TheEvent.Name));
            string pathTiles = Path.Combine(Constants.mosaicDirectory, SendResponse.TheEvent.Name, Constants.tilesDirectory);

            DirectoryInfo dinfo = new DirectoryInfo(pathTiles);
            FileInfo[] files = dinfo.GetFiles("*.jpg");

            #region Code décembre 2020
            foreach (FileInfo file in files)
            {
                var res = FolderWatcher.extractColumnAndRowFromName(file.Name);
                string PathToTile = File.ReadAllText(Path.Combine(file.DirectoryName, Path.GetFileNameWithoutExtension(file.Name) + ".txt"));
                if (res.Item1)
                {
                    createAndAddOneTile(PathToTile, res.Item2.Item2, res.Item2.Item1, pieceWidth, pieceHeight);
                }
            }

            FileInfo[] availableFiles = dinfo.GetFiles("*.jpg");
            int numberFileIndic = 0;
            for (int index = 0; index <= currentSize && availableFiles.Length > 0; index++)
            {
                FileInfo file = availableFiles[numberFileIndic];
                string TruePath = File.ReadAllText(Path.Combine(file.DirectoryName, Path.GetFileNameWithoutExtension(file.Name) + ".txt"));

                createAndAddOneTile(TruePath, index, currentSize, pieceWidth, pieceHeight);
                nextFileInAvailable(availableFiles, ref numberFileIndic);
            }

            for (int index = 0; index <= currentSize - 1 && availableFiles.Length > 0; index++)
            {
                FileInfo file = availableFiles[numberFileIndic];
                string TruePath = File.ReadAllText(Path.Combine(file.DirectoryName, Path.GetFileNameWithoutExtension(file.Name) + ".txt"));
                createAndAddOneTile(TruePath, currentSize, index, pieceWidth, pieceHeight);
                nextFileInAvailable(availableFiles, ref numberFileIndic);
            }
            #endregion

            string result = Path.Combine(Constants.simulationsDirectory, "Simulation_CurrentState_" + SendResponse.TheEvent.Name + ".jpg");
            ensureInside(Constants.simulationsDirectory, result);
            if (File.Exists(result))
            {
                File.Delete(result);
            }
            (Base ?? Simulation).Write(result);

            this.Dispose();
            return result;
        }

        /// <summary>
        /// Crée une tuile à partir d'une image donnée.
        /// </summary>
        /// <param name="pieceWidth">La longueur de la tuile.</param>
        /// <param name="pieceHeight">La hauteur de la tuile.</param>
        /// <param name="ImageToBeTreated">L'image à modifier.</param>
        /// <param name="row">La ligne actuelle.</param>
        /// <param name="column">La colonne actuelle.</param>
        /// <param name="BackgroundWidth">La longueur de l'arrière plan.</param>
        /// <param name="BackgroundHeight">La hauteur de l'arrière plan.</param>
        /// <returns>Une tuile donnée.</returns>
        public MagickImage createCorrectTileForBackground(int pieceWidth, int pieceHeight, MagickImage ImageToBeTreated, int row, int column, int BackgroundWidth, int BackgroundHeight)
        {
            ImageToBeTreated = FilteredImage.ResizeImage(ImageToBeTreated, pieceWidth, pieceHeight);
            Simulation = FilteredImage.ResizeImage(Simulation, BackgroundWidth, BackgroundHeight);

            MagickImage OverlayCopy = extractPart(column * pieceWidth, row * pieceHeight,
                pieceWidth, pieceHeight);

            MagickImage CopyPhoto = new MagickImage(ImageToBeTreated);

            MagickImage mask = new MagickImage(ImageToBeTreated);
            MagickImage Photo = new MagickImage(ImageToBeTreated);

            mask.Composite(OverlayCopy, CompositeOperator.HardLight);

            Photo = FilteredImage.superposeMasqueTransparentPNGSansTransparence(Photo, mask, Parameter1);
            return FilteredImage.superposeMasqueTransparentPNGAvecTransparence(Photo, OverlayCopy, CopyPhoto, Parameter2);
        }

        /// <summary>
        /// Vérifie que le chemin reste dans son dossier de base.
        /// </summary>
        private static void ensureInside(string baseFolder, string path)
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

        private void nextFileInAvailable(FileInfo[] availableFiles, ref int indice)
        {
            indice++;
            if (indice == availableFiles.Length)
            {
                indice = 0;
            }
        }

        /// <summary>
        /// Ajoute une tuile à l'arrière plan.
        /// </summary>
        /// <param name="tilePath">Le chemin d'accès à la tuile.</param>
        /// <param name="row">La ligne actuelle.</param>
        /// <param name="column">La colonne actuelle.</param>
        /// <param name="pieceWidth">La largeur de la pièce.</param>
        /// <param name="pieceHeight">La hauteur de la tuile.</param>
        private void addJustOneTile(string tilePath, int row, int column, int pieceWidth, int pieceHeight)
        {
            MagickImage tile = new MagickImage(tilePath);
            tile = FilteredImage.ResizeImage(tile, pieceWidth, pieceHeight);
            addAPiece(tile, column * pieceWidth, row * pieceHeight, pieceWidth, pieceHeight);
            tile.Dispose();
        }

        /// <summary>
        /// Crée une tuile et l'ajoute à l'arrière plan.
        /// </summary>
        /// <param name="tilePath">Le chemin d'accès à la tuile.</param>
        /// <param name="row">La ligne actuelle.</param>
        /// <param name="column">La colonne actuelle.</param>
        /// <param name="pieceWidth">La largeur de la pièce.</param>
        /// <param name="pieceHeight">La hauteur de la tuile.</param>
        private void createAndAddOneTile(string tilePath, int row, int column, int pieceWidth, int pieceHeight)
        {
            MagickImage tile = new MagickImage(tilePath);
            tile = FilteredImage.ResizeImage(tile, pieceWidth, pieceHeight);

            MagickImage OverlayCopy = extractPart(column * pieceWidth, row * pieceHeight,
                pieceWidth, pieceHeight);

            MagickImage CopyPhoto = new MagickImage(tile);

            MagickImage mask = new MagickImage(tile);
            MagickImage Photo = new MagickImage(tile);

            mask.Composite(OverlayCopy, CompositeOperator.HardLight);

            Photo = FilteredImage.superposeMasqueTransparentPNGSansTransparence(Photo, mask, Parameter1);
            OverlayCopy = FilteredImage.superposeMasqueTransparentPNGAvecTransparence(Photo, OverlayCopy, CopyPhoto, Parameter2);

            addAPiece(OverlayCopy, column * pieceWidth, row * pieceHeight, pieceWidth, pieceHeight);

            OverlayCopy.Dispose();
            tile.Dispose();
            CopyPhoto.Dispose();
            mask.Dispose();
            Photo.Dispose();
        }

        /// <summary>
        /// Créé une tuile noire et l'ajoute à l'arrière plan.
        /// </summary>
        /// <param name="row">La ligne actuelle.</param>
        /// <param name="column">La colonne actuelle.</param>
        /// <param name="pieceWidth">La largeur de la pièce.</param>
        /// <param name="pieceHeight">La hauteur de la tuile.</param>
        private void createAndAddOneIgnoredTile(int row, int column, int pieceWidth, int pieceHeight)
        {
            MagickImage blackTile = new MagickImage(MagickColors.Black, (uint)pieceWidth, (uint)pieceHeight);
            addAPiece(blackTile, column * pieceWidth, row * pieceHeight, pieceWidth, pieceHeight);

            blackTile.Dispose();
        }

        /// <summary>
        /// Dispose tous les MagickImage.
        /// </summary>
        public void Dispose()
        {
            Simulation?.Dispose();
            Base?.Dispose();
            Overlay?.Dispose();
        }
    }
}
