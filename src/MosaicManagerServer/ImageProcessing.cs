/*
 * Turns one source photo into one mosaic tile. The photo is resized to a grid cell, blended with
 * the matching crop of the watcher's overlay and labelled. It is then written three ways: a
 * labelled .jpg, an unlabelled .WT, and a .txt holding the source path. Callers fill the static
 * fields through saveData before calling Run, because Run, extractPart and the background helpers
 * read Row, Column, the two parameters and Watcher from those fields, so every call shares one set
 * of values. For digital events, Run then pastes the clean tile into the next numbered copy of the
 * event background and, when uploading, writes a QR code for the tile.
 */
using System;
using System.Linq;
using ImageMagick;
using QRCoder;
using System.IO;
using Serialization;

namespace MosaicManagerServer
{
    public class ImageProcessing
    {
        public static string WhereToSave { get; set; }
        public static string ImageToProcessPath { get; set; }
        public static MagickImage ImageToProcess { get; set; }
        public static MagickImage CroppedOverlay { get; set; }
        public static int Row { get; set; }
        public static int Column { get; set; }
        public static int Parameter1 { get; set; }
        public static int Parameter2 { get; set; }
        public static FolderWatcher Watcher { get; set; }
        /// <summary>
        /// Set by saveData; when true, Run hands the path of the unlabelled .WT tile to
        /// CleanTheBackgrounds.CoverTilePath.
        /// </summary>
        private static bool DoINeedToSaveTileForCleanTheBackgrounds { get; set; }
    #region SAVE THE PARAMETER IN THE STATIC VARIABLE
        /// <summary>
        /// Only copies its arguments into the shared static fields, so it must run before Run, and
        /// a later call replaces the values for every caller. column and row are used as zero-based
        /// cell indices.
        /// </summary>
        public static void saveData(string path, string savePath, int column, int row, int p1, int p2, FolderWatcher watcher, bool doINeedToSaveTileForCleanTheBackgrounds = false)
        {
            WhereToSave = savePath;
            Row = row;
            Column = column;
            ImageToProcessPath = path;
            Parameter1 = p1;
            Parameter2 = p2;
            Watcher = watcher;
            DoINeedToSaveTileForCleanTheBackgrounds = doINeedToSaveTileForCleanTheBackgrounds;
        }
    #endregion

    #region EXTRACT THE CORRECT PART OF THE IMAGE 
        /// <summary>
        /// Crops a copy of Watcher.Overlay at pixel offset X,Y, so the overlay itself keeps its
        /// full size. Run passes Column * SendResponse.Width, so column index 2 with 300 px cells
        /// starts at x = 600.
        /// </summary>
        public static MagickImage extractPart(int X, int Y, int cropWidth, int cropHeight)
        {
            MagickGeometry geom = new MagickGeometry(X, Y, (uint)cropWidth, (uint)cropHeight);
            MagickImage res = new MagickImage(Watcher.Overlay);
            res.Crop(geom);
            return res;
        }
    #endregion

    /// <summary>
    /// Draws the label s in white with a black outline, spread across the full tile width, and
    /// returns the same image it was given. The label sits in a band whose height is Percentage
    /// percent of the tile height, or 10 percent when SendResponse.TileOptions is null.
    /// </summary>
    public static MagickImage writeText(MagickImage imageOnWhichWeWrite, string s)
        {
            int LargeurTexte = (int)imageOnWhichWeWrite.Width;
            int Percentage = 10;
            if(SendResponse.TileOptions != null)
            {
                Percentage = SendResponse.TileOptions.Percentage;
            }
            // Example: a 300 px high tile at 10 percent gives a 30 px band.
            int HauteurTexte = (int)(imageOnWhichWeWrite.Height * (Percentage * 1.0)/100);
            double StrokeWidth = 2;
            // Bands of 10 px or less get a 1 px outline; for example, a 100 px tile at 10 percent
            // gives exactly 10.
            if(HauteurTexte <= 10)
            {
                StrokeWidth = 1;
            }

            Console.WriteLine(String.Format("Taille de l'image {0}x{1} - Taille de l'incrustation {2}x{3}", imageOnWhichWeWrite.Width, imageOnWhichWeWrite.Height, LargeurTexte, HauteurTexte));
            using (MagickImage texte = new MagickImage(MagickColors.Transparent, (uint)LargeurTexte, (uint)HauteurTexte))
            {
                MagickReadSettings settings = new MagickReadSettings()
                {
                    BackgroundColor = MagickColors.Transparent,
                    FontFamily = "Arial",
                    FillColor = MagickColors.White,
                    FontStyle = FontStyleType.Normal,
                    StrokeColor = MagickColors.Black,
                    StrokeWidth = StrokeWidth,
                    Width = (uint)LargeurTexte,
                    Height = (uint)HauteurTexte,
                    StrokeAntiAlias = true,
                    TextAntiAlias = true,

                };
                // The text is left-aligned in the band by default and right-aligned for the two
                // right-hand localisations.
                settings.TextGravity = Gravity.West;
                if(SendResponse.TileOptions != null)
                {
                    string localisation = SendResponse.TileOptions.Localization;
                    if (localisation == "BottomRight" || localisation == "TopRight")
                    {
                        settings.TextGravity = Gravity.East;
                    }
                }
                texte.Read("label:" + s, settings);
                texte.HasAlpha = true;
                texte.Format = MagickFormat.Png32;
                if (SendResponse.TileOptions != null)
                { 
                    // Because the band is as wide as the tile, the x offset works out to 4 for the
                    // left positions and -4 for the right ones (e.g. 200 - 200 + 4). Top positions
                    // use y = 0; bottom positions use y = height - band height. A localisation
                    // matching no case leaves the tile unlabelled.
                    switch (SendResponse.TileOptions.Localization)
                    {
                        case "TopLeft":
                            imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte + 4, 0, CompositeOperator.SrcOver);
                            break;
                        case "TopRight":
                            imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte - 4, 0, CompositeOperator.SrcOver);
                            break;
                        case "BottomLeft":
                            imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte + 4, (int)imageOnWhichWeWrite.Height - HauteurTexte, CompositeOperator.SrcOver);
                            break;
                        case "BottomRight":
                            imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte - 4, (int)imageOnWhichWeWrite.Height - HauteurTexte, CompositeOperator.SrcOver);
                            break;
                    }
                }
                else
                {
                    // Without tile options, the label is placed exactly as in the BottomLeft case.
                    imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte + 4, (int)imageOnWhichWeWrite.Height - HauteurTexte, CompositeOperator.SrcOver);
                }
            }
            return imageOnWhichWeWrite;
        }

        /// <summary>
        /// Stamps a red, centred DEMO word in a band 40 percent of the image height, placed halfway
        /// down. For a 500 px tile, the band is 200 px high and starts at y = 150.
        /// </summary>
        public static MagickImage writeDemoText(MagickImage imageOnWhichWeWrite)
        {
            int LargeurTexte = (int)imageOnWhichWeWrite.Width;
            int HauteurTexte = (int)(imageOnWhichWeWrite.Height*0.4);
            double StrokeWidth = 2;
            if (HauteurTexte <= 10)
            {
                StrokeWidth = 1;
            }
            Console.WriteLine(String.Format("Taille de l'image {0}x{1} - Taille de DEMO {2}x{3}", imageOnWhichWeWrite.Width, imageOnWhichWeWrite.Height, LargeurTexte, HauteurTexte));

            using (MagickImage texte = new MagickImage(MagickColors.Transparent, (uint)LargeurTexte, (uint)HauteurTexte))
            {
                MagickReadSettings settings = new MagickReadSettings()
                {
                    BackgroundColor = MagickColors.Transparent,
                    FontFamily = "Arial",
                    FillColor = MagickColors.Red,
                    FontStyle = FontStyleType.Normal,
                    StrokeColor = MagickColors.Black,
                    StrokeWidth = StrokeWidth,
                    Width = (uint)LargeurTexte,
                    Height = (uint)HauteurTexte,
                    StrokeAntiAlias = true,
                    TextAntiAlias = true
                };
                settings.TextGravity = Gravity.Center;
                
                texte.Read("label:DEMO", settings);
                texte.HasAlpha = true;
                texte.Format = MagickFormat.Png32;
                imageOnWhichWeWrite.Composite(texte, (int)imageOnWhichWeWrite.Width - LargeurTexte, ((int)imageOnWhichWeWrite.Height - HauteurTexte) / 2, CompositeOperator.SrcOver);
            }
                
            return imageOnWhichWeWrite;
        }
        /// <summary>
        /// Run calls this on both the labelled tile and the clean tile when demo mode is on.
        /// </summary>
        public static MagickImage writeDemo(MagickImage imageOnWhichWeWrite)
        {
            return writeDemoText(imageOnWhichWeWrite);
        }

    #region TILES OPTIONS
        /// <summary>
        /// Returns a rectangle of the given size kept 10 px from the corner named by the tile
        /// localisation. For example, an 800x600 image with a 100x50 size at TopRight gives x =
        /// 690, y = 10. Missing options or any other localisation fall back to the bottom-left
        /// corner.
        /// </summary>
        public static MagickGeometry getContainerTilesOption(MagickImage imageOnWhichWeWrite, MagickGeometry size)
        {
            if(SendResponse.TileOptions != null)
            {
                switch (SendResponse.TileOptions.Localization)
                {
                    case "TopLeft":
                        return new MagickGeometry(10, 10, size.Width, size.Height);
                    case "TopRight":
                        return new MagickGeometry((int)(imageOnWhichWeWrite.Width - size.Width) - 10, 10, size.Width, size.Height);
                    case "BottomRight":
                        return new MagickGeometry((int)(imageOnWhichWeWrite.Width - size.Width) - 10, (int)(imageOnWhichWeWrite.Height - size.Height) - 10, size.Width, size.Height);
                    case "BottomLeft":
                        return new MagickGeometry(10, (int)(imageOnWhichWeWrite.Height - size.Height) - 10, size.Width, size.Height);
                }
            }
            return new MagickGeometry(10, (int)(imageOnWhichWeWrite.Height - size.Height) - 10, size.Width, size.Height);
        }
        /// <summary>
        /// Centres size inside the image; for example, an 800 px image and a 100 px size give x =
        /// 350.
        /// </summary>
        public static MagickGeometry getMiddleContainer(MagickImage imageOnWhichWeWrite, MagickGeometry size)
        { 
             return new MagickGeometry((int)((imageOnWhichWeWrite.Width - size.Width) / 2.0), (int)((imageOnWhichWeWrite.Height - size.Height) / 2.0), size.Width, size.Height);
         }
        #endregion

        /// <summary>
        /// Builds name, an underscore and the value SendResponse.getMD5 returns for path, followed
        /// by either .jpg or path's own extension.
        /// </summary>
        public static string getNameWithMD5(string path, string name, bool withJPGinseadOfExtension)
        {
            if (withJPGinseadOfExtension)
            {
                return name + "_" + SendResponse.getMD5(path) + ".jpg";
            }
            else
            {
                return name + "_" + SendResponse.getMD5(path) + Path.GetExtension(path);
            }
        }

    #region QR CODE GENERATION
        /// <summary>
        /// Encodes a link and saves it as C{column}R{row}.jpg in the event's QR code folder,
        /// creating that folder when absent. The link carries the machine ID, the event name, the
        /// tile and source names, the 1-based column and row, and the grid size.
        /// </summary>
        public static void iWillGenerateQRCode(int column, int row, string source, string tileWT)
        {
            // Any exception here is caught and ignored, so a failed QR code never marks the tile
            // as failed.
            try
            {
                string MyMosaicQRCodeBaseWebsite = "http://tiles.example/public/index.html?machineID={0}&mosaicName={1}&tile={2}&original={3}&C={4}&R={5}&nC={6}&nR={7}";
                // The tile name hashes the .WT path and ends in .jpg. The original name reuses the
                // tile's base name but hashes the source path and keeps the source extension.
                MyMosaicQRCodeBaseWebsite = String.Format(MyMosaicQRCodeBaseWebsite, SendResponse.UniqueID, SendResponse.TheEvent.Name, getNameWithMD5(tileWT, Path.GetFileNameWithoutExtension(tileWT), true), getNameWithMD5(source, Path.GetFileNameWithoutExtension(tileWT), false), column, row, SendResponse.TheEvent.Columns, SendResponse.TheEvent.Rows);
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(MyMosaicQRCodeBaseWebsite, QRCodeGenerator.ECCLevel.Q);
                QRCode qrCode = new QRCode(qrCodeData);
                // Draws 20 pixels per QR module, black on white, with the quiet zone included.
                System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(20, "#000000", "#FFFFFF", true);
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(Constants.mosaicDirectory, SendResponse.TheEvent.Name, Constants.qRCodesDirectory)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Constants.mosaicDirectory, SendResponse.TheEvent.Name, Constants.qRCodesDirectory));
                }
                qrCodeImage.Save(System.IO.Path.Combine(Constants.mosaicDirectory, SendResponse.TheEvent.Name, Constants.qRCodesDirectory, "C" + column.ToString() + "R" + row.ToString() + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                qrCodeImage.Dispose();
                qrCode.Dispose();
                qrCodeData.Dispose();
                qrGenerator.Dispose();
            }
            catch (Exception)
            {

            }
        }
    #endregion
    /// <summary>
    /// Processes the cell chosen by the last saveData call and reports the outcome through
    /// thread.DidItFinishGreat, plus thread.ExceptionError on failure, instead of throwing.
    /// </summary>
    public static void Run(ThreadForImageProcessing thread)
        {
            try
            {
                MagickImage bigBackground = new MagickImage(ImageToProcessPath);
                // Column and Row are zero-based here, so cell (2,0) with 300x200 cells is cropped
                // from x = 600, y = 0; the file names below add 1.
                CroppedOverlay = extractPart(ImageProcessing.Column * SendResponse.Width, ImageProcessing.Row * SendResponse.Height, SendResponse.Width, SendResponse.Height);

                /* saving trace for Cleaning Background */
                MagickImage bigBackGroundAllReadyAdjustedToWithAndHeight = FilteredImage.MakeImageHomotheticWithoutChangingItsGlobalSize(new MagickImage(bigBackground), (int)CroppedOverlay.Width, (int)CroppedOverlay.Height);
                // Saves a FilteredImage-shaped copy of the source, sized from the cropped cell,
                // into the cropped folder beside the source file under the same file name.
                string pathWhereToSaveTemporary = System.IO.Path.Combine(Path.GetDirectoryName(ImageToProcessPath), Constants.croppedDirectory, Path.GetFileName(ImageToProcessPath));
                if (!System.IO.Directory.Exists(Path.GetDirectoryName(pathWhereToSaveTemporary)))
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(pathWhereToSaveTemporary));
                }
                bigBackGroundAllReadyAdjustedToWithAndHeight.Write(pathWhereToSaveTemporary, MagickFormat.Jpg);
                bigBackGroundAllReadyAdjustedToWithAndHeight.Dispose();

                ImageToProcess = new MagickImage(bigBackground);
                // The source is brought to the cell size first, and the overlay is then resized to
                // the source's resulting size, so both match pixel for pixel before compositing.
                ImageToProcess = FilteredImage.ResizeImage(ImageToProcess, (int)CroppedOverlay.Width, (int)CroppedOverlay.Height);
                MagickImage temporary = new MagickImage(ImageToProcess);
                // mask is the resized source lit by the overlay through HardLight; temporary keeps
                // an unblended copy for the second pass.
                MagickImage mask = new MagickImage(ImageToProcess);
                CroppedOverlay = FilteredImage.ResizeImage(CroppedOverlay, (int)ImageToProcess.Width, (int)ImageToProcess.Height);
                mask.Composite(CroppedOverlay, CompositeOperator.HardLight);
                // Parameter1 drives the first pass, which combines source and mask. Parameter2
                // drives the second pass, which also takes the overlay and the unblended copy.
                ImageToProcess = FilteredImage.superposeMasqueTransparentPNGSansTransparence(ImageToProcess, mask, ImageProcessing.Parameter1);
                CroppedOverlay = FilteredImage.superposeMasqueTransparentPNGAvecTransparence(ImageToProcess, CroppedOverlay, temporary, ImageProcessing.Parameter2);

                // This copy is taken before the label is drawn, so the .WT file is the same tile
                // without its label; demo mode stamps both.
                MagickImage cleanTile = new MagickImage(CroppedOverlay);
                string StringOfColumnAndRow = string.Format(Constants.NameFormat, (Column + 1), (Row + 1));
                // Both files are written as JPEG data; the .WT extension only marks the clean
                // version.
                string pathAndFileNameJPG = Path.Combine(ImageProcessing.WhereToSave, StringOfColumnAndRow + ".jpg");
                string pathAndFileNameWT = Path.Combine(ImageProcessing.WhereToSave, StringOfColumnAndRow + ".WT");

                // Localization "Hidden" skips the label; the clean tile is unlabelled either way.
                if(SendResponse.TileOptions == null || !SendResponse.TileOptions.Localization.Equals("Hidden"))
                {
                    CroppedOverlay = writeText(CroppedOverlay, StringOfColumnAndRow);
                }
                
                if (SendResponse.ID.IsDemoActivated)
                {
                    CroppedOverlay = ImageProcessing.writeDemo(CroppedOverlay);
                    cleanTile = ImageProcessing.writeDemo(cleanTile);
                }
                cleanTile.Write(pathAndFileNameWT, MagickFormat.Jpg);
                CroppedOverlay.Write(pathAndFileNameJPG, MagickFormat.Jpg);
                if (DoINeedToSaveTileForCleanTheBackgrounds)
                {
                    CleanTheBackgrounds.CoverTilePath = pathAndFileNameWT;
                }

                string pathToTXT = Path.Combine(ImageProcessing.WhereToSave, StringOfColumnAndRow + ".txt");
                // The .txt beside the tile records the full source path.
                File.WriteAllText(pathToTXT, ImageToProcessPath);
                string RefToken = string.Empty;
                
                // Printing is attempted only for print events that have print options set, and it
                // uses the labelled tile.
                if (SendResponse.TheEvent.IsItAPrintEvent && SendResponse.PrintOptions != null)
                {
                    SendResponse.iWillTryToPrint(pathAndFileNameJPG, ref RefToken);
                }
                
                // These images are done; cleanTile and bigBackground stay alive until the
                // background and QR steps below.
                mask.Dispose();
                ImageToProcess.Dispose();
                CroppedOverlay.Dispose();
                temporary.Dispose();

                if (SendResponse.TheEvent.IsItADigitalEvent)
                {
                    // The background receives the clean, unlabelled tile.
                    iWillGenerateBackground(cleanTile, bigBackground);
                }
                
                
                /* Generation du QR CODE */
                if ((SendResponse.TheEvent.IsItADigitalEvent) && (SendResponse.TheEvent.MustUpload))
                {
                    // Passes Column and Row as 1-based values to match the tile file names.
                    iWillGenerateQRCode(Column + 1, Row + 1, ImageToProcessPath, pathAndFileNameWT); // Source Image
                }
                
                bigBackground.Dispose();
                cleanTile.Dispose();
                // Set only after every step has run; any exception skips it and lands in the
                // catch.
                thread.DidItFinishGreat = true;
                System.GC.Collect();
            }
            catch(Exception ex)
            {
                string message = ex.Message;
                // The message is written to <event name>_Failed.txt in the app folder, replacing
                // any earlier one, and stored on the thread object.
                File.WriteAllText(System.IO.Path.Combine(SendResponse.AppLocalFolderPath, SendResponse.TheEvent.Name + "_Failed.txt"), ex.Message);
                Console.WriteLine("Erreur lors du process d'une image --> " + message);
                thread.DidItFinishGreat = false;
                thread.ExceptionError = message;
            }
        }


        #region CREATING THE BACKGROUND
        /// <summary>
        /// Pastes the clean tile into the newest digital background and writes the result as the
        /// next numbered file. All of this happens only when the digital folder beside the event
        /// background exists; otherwise nothing is written.
        /// </summary>
        private static void iWillGenerateBackground(MagickImage croppedOverlay, MagickImage ImageToBeTreated)
        {
            int suffix = 1;
            string folderToDetectSuffix = Path.Combine(Path.GetDirectoryName(SendResponse.TheEvent.Background), Constants.digitalDirectory);
            if (System.IO.Directory.Exists(folderToDetectSuffix))
            {
                DirectoryInfo dr = new DirectoryInfo(folderToDetectSuffix);
                FileInfo[] files = dr.GetFiles();
                FileInfo lastFile = null;
                if (files.Length > 0)
                {
                    // The suffix comes from the most recently written file. For bg_C3R2_7.jpg, the
                    // text between the last underscore and the extension is 7, so this step
                    // becomes 8. A name like bg_C3R2_7.newstep.jpg yields 7.newstep, which is
                    // trimmed to 7. Unparsable text leaves the suffix at 1.
                    lastFile = files.OrderByDescending(f => f.LastWriteTime).First();
                    string nameOFLastFile = lastFile.Name;
                    int lastIndex = nameOFLastFile.LastIndexOf("_");
                    int lastIndex2 = nameOFLastFile.LastIndexOf(Path.GetExtension(nameOFLastFile));
                    string suffixString = nameOFLastFile.Substring(lastIndex + 1, lastIndex2 - lastIndex - 1);
                    if (suffixString.Contains(".newstep"))
                    {
                        suffixString = suffixString.Replace(".newstep", "");
                    }
                    try
                    {
                        suffix = int.Parse(suffixString);
                        suffix += 1;
                    }catch(Exception){}
                }
                string backgroundPathToWorkWith = Path.Combine(Path.GetDirectoryName(SendResponse.TheEvent.Background), Constants.backgroundForDigitals);
                // The first step starts from the blank digital background; later steps build on
                // the last written file, so earlier tiles are kept.
                if ((suffix > 1) && (lastFile != null))
                {
                    backgroundPathToWorkWith = lastFile.FullName;
                }
                MagickImage background = new MagickImage(backgroundPathToWorkWith, MagickFormat.Jpeg);
                background.ColorSpace = ColorSpace.sRGB;
                
                // Gives the cell size in the background; for example, 4000 px / 10 columns = 400
                // px.
                int pieceWidth = (int)background.Width / (SendResponse.TheEvent.Columns);
                int pieceHeight = (int)background.Height / (SendResponse.TheEvent.Rows);
                bool proportionIsNOTTheCorrectOneInTheBackground = false;
                if (SendResponse.LongRun)
                {
                    // In long-run mode, the grid is enlarged by IncreaseStep. For example, 4000 /
                    // (10 + 3) = 307 with 9 px left over, which marks the proportion as uneven.
                    pieceWidth = (int)background.Width / (SendResponse.TheEvent.Columns  + SendResponse.IncreaseStep);
                    pieceHeight = (int)background.Height / (SendResponse.TheEvent.Rows  + SendResponse.IncreaseStep);
                    if (((background.Width % (SendResponse.TheEvent.Columns + SendResponse.IncreaseStep)) != 0) || ((background.Height % (SendResponse.TheEvent.Rows + SendResponse.IncreaseStep)) != 0))
                    {
                        proportionIsNOTTheCorrectOneInTheBackground = true;
                    }
                }
                if (proportionIsNOTTheCorrectOneInTheBackground)
                {
                    // Uneven sizes rebuild the tile from the source and an overlay scaled to the
                    // whole background, instead of only resizing the finished tile.
                    createCorrectTileForBackground(pieceWidth, pieceHeight, ref ImageToBeTreated, Row, Column, (int)background.Width, (int)background.Height, ref croppedOverlay);
                }
                else
                {
                    croppedOverlay = FilteredImage.ResizeImage(croppedOverlay, pieceWidth, pieceHeight);
                }
                // Replace overwrites the cell outright rather than blending with what an earlier
                // step left there.
                background.Composite(croppedOverlay, Column * pieceWidth, Row * pieceHeight, CompositeOperator.Replace);
                
                // For example, background bg.jpg, column index 2, row index 1 and suffix 8 give
                // bg_C3R2_8.jpg; the suffix parser above reads that 8 back on the next step.
                string finalNameBackground = Path.GetFileNameWithoutExtension(SendResponse.TheEvent.Background) + "_C" + (Column + 1).ToString() + "R" + (Row + 1).ToString() + "_" + suffix.ToString() + Path.GetExtension(SendResponse.TheEvent.Background);
                string pathWhereToSaveTheBackground = Path.Combine(Path.GetDirectoryName(SendResponse.TheEvent.Background), Constants.digitalDirectory, finalNameBackground);
                background.Write(pathWhereToSaveTheBackground, MagickFormat.Jpg);
                if (SendResponse.TheEvent.IsItLongRun)
                {
                    // pieceWidth and pieceHeight are the cell size used for the paste, so the JSON
                    // coordinates match where the tile went.
                    JSONForSocialVideo.createJSonOnDisk(suffix, Column + 1, Row + 1, SendResponse.ID.UniqueID, SendResponse.TheEvent.Name, pieceWidth, pieceHeight, (int)background.Width, (int)background.Height);
                }
                if (SendResponse.TheEvent.MustUpload)
                {
                    // Queues this step under the event name and the 1-based cell.
                    WhatToUploadOnS3Management.addANewStepToUpload(SendResponse.TheEvent.Name, Column + 1, Row + 1);
                }
                background.Dispose();
            }
        }

        /// <summary>
        /// Same crop as the other overload, but taken from a copy of any given image, so background
        /// keeps its size.
        /// </summary>
        public static MagickImage extractPart(MagickImage background, int X, int Y, int cropWidth, int cropHeight)
        {
            MagickGeometry geom = new MagickGeometry(X, Y, (uint)cropWidth, (uint)cropHeight);
            MagickImage res = new MagickImage(background);
            res.Crop(geom);
            return res;
        }

        /// <summary>
        /// Rebuilds the tile at exactly pieceWidth by pieceHeight. The overlay is scaled to the
        /// full background size, so cropping at column * pieceWidth, row * pieceHeight takes the
        /// part that lines up with the paste position. The blend repeats Run's two passes, and both
        /// ref arguments are replaced with new images.
        /// </summary>
        public static void createCorrectTileForBackground(int pieceWidth, int pieceHeight, ref MagickImage ImageToBeTreated, int row, int column, int BackgroundWidth, int BackgroundHeight, ref MagickImage res)
        {
            ImageToBeTreated = FilteredImage.ResizeImage(ImageToBeTreated, pieceWidth, pieceHeight);
            MagickImage overlay = FilteredImage.ResizeImage(new MagickImage(ImageProcessing.Watcher.Overlay), BackgroundWidth, BackgroundHeight);
            MagickImage CroppedOverlay = ImageProcessing.extractPart(overlay, column * pieceWidth, row * pieceHeight, pieceWidth, pieceHeight);
            MagickImage temp = new MagickImage(ImageToBeTreated);
            MagickImage mask = new MagickImage(ImageToBeTreated);
            MagickImage temporary = new MagickImage(ImageToBeTreated);
            mask.Composite(CroppedOverlay, CompositeOperator.HardLight);
            temp = FilteredImage.superposeMasqueTransparentPNGSansTransparence(temp, mask, ImageProcessing.Parameter1);
            res = FilteredImage.superposeMasqueTransparentPNGAvecTransparence(temp, CroppedOverlay, temporary, ImageProcessing.Parameter2);
        }
        #endregion
    }
}
