/*
 * Replaces one grid cell of a range of numbered images in the digital folder with a clean patch.
 * The patch is either cropped from a background image at that cell or loaded from CoverTilePath.
 * saveData stores the number range, background path and tile name and builds the patch at once.
 * iWillCleanTheBackgrounds then pastes it into each matching image, saves the result one number
 * lower and deletes the original. All state is static and shared. The patch is disposed after one
 * pass, so saveData must run again before another. CoverTilePath must be non-null before saveData,
 * since it is compared with Equals.
 */
using ImageMagick;
using Serialization;
using System;
using System.IO;
using System.Linq;

namespace MosaicManagerServer
{
    public class CleanTheBackgrounds
    {
        public static (int, int) ThoseThatNeedToBeCleaned { get; set; }
        public static string BackgroundPath { get; set; }
        private static MagickImage CleanPartOfBackground { get; set; }
        public static string CoverTilePath { get; set; }
        public static string TileName { get; set; }
        private static int Width { get; set; }
        private static int Height { get; set; }

        public static void saveData((int, int) toBeCleaned, string backgroundPath, string tileName)
        {
            ThoseThatNeedToBeCleaned = toBeCleaned;
            BackgroundPath = backgroundPath;
            TileName = tileName;
            findCleanPieceOfBackground();
        }

        public static void findCleanPieceOfBackground()
        {
            (bool ok, (int column, int row) thatMosaicPartColumnRow)
                = FolderWatcher.extractColumnAndRowFromName(TileName);
            if (ok)
            {
                int column = thatMosaicPartColumnRow.column;
                int row = thatMosaicPartColumnRow.row;
                MagickImage background = new MagickImage(BackgroundPath);
                // The cell size is the background size divided by the event's column and row
                // counts with integer division. For example, 4000 px across 6 columns gives 666
                // px, so column 2 starts at x = 1332.
                Width = (int)background.Width / SendResponse.TheEvent.Columns;
                Height = (int)background.Height / SendResponse.TheEvent.Rows;
                if (CoverTilePath.Equals(string.Empty))
                {
                    CleanPartOfBackground = extractPart(background, column * Width, row * Height, Width, Height);
                }
                else
                {
                    CleanPartOfBackground = new MagickImage(CoverTilePath);
                }
                background.Dispose();
            }
        }

        public static MagickImage extractPart(MagickImage background, int X, int Y, int cropWidth, int cropHeight)
        {
            MagickGeometry croppedGeometry = new MagickGeometry(X, Y, (uint)cropWidth, (uint)cropHeight);
            // Crops a copy, so the caller's background image is left whole and can be disposed
            // separately.
            MagickImage croppedImage = new MagickImage(background);
            croppedImage.Crop(croppedGeometry);
            return croppedImage;
        }

        public static void iWillCleanTheBackgrounds(string tileName)
        {
            // A null patch means saveData was not run, the tile name did not parse, or the patch
            // was already used and released.
            if (CleanPartOfBackground != null)
            {
                (bool ok, (int column, int row) thatMosaicPartColumnRow)
                    = FolderWatcher.extractColumnAndRowFromName(tileName);
                if (ok)
                {
                    int column = thatMosaicPartColumnRow.column;
                    int row = thatMosaicPartColumnRow.row;
                    // The digital folder is looked up next to the background file.
                    String digitalData = Path.Combine(Path.GetDirectoryName(BackgroundPath), Constants.digitalDirectory);
                    if (Directory.Exists(digitalData))
                    {
                        DirectoryInfo dir = new DirectoryInfo(digitalData);
                        FileInfo[] allDigitalFiles = dir.GetFiles();
                        // The range is inclusive at both ends: (3, 5) handles numbers 3, 4 and 5.
                        for (int nameInt = ThoseThatNeedToBeCleaned.Item1;
                            nameInt <= ThoseThatNeedToBeCleaned.Item2;
                            nameInt++)
                        {
                            try
                            {
                                string endOfName = nameInt.ToString() + ".jpg";

                                //V E R I F I C A T I O N   D E S   N O M S

                                Console.WriteLine();
                                Console.WriteLine("On traite: _" + endOfName);


                                // Matching "_N." with both delimiters keeps number 2 from matching
                                // "photo_12.jpg". If several files match, only the first is used.
                                var realFile = allDigitalFiles.Where(file => 
                                file.Name.Contains("_" + nameInt.ToString() + "."));
                                int count = realFile.Count();
                                Console.WriteLine("il y a " + count.ToString() + " fichiers possibles");
                                FileInfo fi = realFile.FirstOrDefault();
                                if (fi != null)
                                {
                                    Console.WriteLine("Le fichier que l'on traite est : " + fi.Name);
                                    MagickImage digitalImage = new MagickImage(fi.FullName);
                                    // The cell size is recomputed from each image because digital
                                    // images need not match the background's dimensions.
                                    int width = (int)digitalImage.Width / SendResponse.TheEvent.Columns;
                                    int height = (int)digitalImage.Height / SendResponse.TheEvent.Rows;
                                    // The stored patch is replaced by the resized result, so each
                                    // later file resizes the previous output rather than the
                                    // original patch.
                                    CleanPartOfBackground = FilteredImage.ResizeImage(CleanPartOfBackground, width, height);
                                    digitalImage.Composite(CleanPartOfBackground, column * width, row * height);
                                    // Shifts the number down by one, e.g. "photo_7.jpg" is saved
                                    // as "photo_6.jpg". The new file is written before the
                                    // original is deleted.
                                    string fileName = Path.Combine(fi.DirectoryName, fi.Name.Replace("_" + nameInt.ToString() + ".", "_" + (nameInt-1).ToString() + "."));
                                    Console.WriteLine("On sauvegarde en:" + fileName);
                                    digitalImage.Write(fileName);
                                    digitalImage.Dispose();
                                    Console.WriteLine("On supprime " + fi.Name);
                                    File.Delete(fi.FullName);
                                }
                                
                            }
                            catch (Exception e)
                            {
                                // An error on one file is logged and the loop moves on to the next
                                // number.
                                Console.WriteLine(e.Message);
                            }
                        }
                        // Released after the whole range, so the patch serves one pass only.
                        CleanPartOfBackground.Dispose();
                        CleanPartOfBackground = null;
                    }
                }
            }
        }
    }
}
