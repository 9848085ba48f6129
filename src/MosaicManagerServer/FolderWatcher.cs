/*
 * Tracks which cells of a mosaic grid are free, being filled, filled or ignored, and fills free
 * cells from JPEG pictures that appear in a watched folder. The static Crops grid is rebuilt at
 * construction from the tile files already on disk. A FileSystemWatcher then queues each new
 * picture as a FileToProcess, and processingFile turns a queued picture into tiles by reserving
 * random free cells and running ThreadForImageProcessing synchronously for each. Completion is
 * checked after every tile: in long-run mode a finished grid grows by one column and one row and a
 * new overlay and background are swapped in, otherwise a completion marker file is written. Crops,
 * the step counter and the event settings are static state shared with SendResponse and the worker
 * threads, so every instance reads and writes the same grid.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using ImageMagick;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MosaicManagerServer
{
    /// <summary>
    /// Owns the folder watcher, starts the worker threads and keeps the cell bookkeeping for the
    /// current event.
    /// </summary>
    public class FolderWatcher : IDisposable
    {
        /// <summary>
        /// Maps a (column, row) cell to the source picture path used for it. It is a list rather
        /// than a dictionary, so a cell can hold several entries, and removals must match both the
        /// cell and the path.
        /// </summary>
        public List<KeyValuePair<(int, int), string>> Correspondance { get; set; }
        /// <summary>
        /// Cell states stored in Crops. FREE being 0 matters, because a newly allocated int grid
        /// already has every cell FREE.
        /// </summary>
        public static int FREE = 0, IN_PROCESS = 1, GENERATED = 2, IGNORED = 3;
        private FileSystemWatcher watcher = null;
        /// <summary>
        /// Indexed as [column, row]. It is static, so it is shared by all instances and by the
        /// static completion handler.
        /// </summary>
        private static int[,] Crops;
        public string TilesPath { get; set; }
        public string Path { get; set; }
        public bool OnPause { get; set; }
        public int Parameter1 { get; set; }
        public int Parameter2 { get; set; }
        public MagickImage Overlay { get; set; }
        /// <summary>
        /// Queue of created-file events waiting to be turned into tiles. Entries stay in the list
        /// after they are marked Processed.
        /// </summary>
        private List<FileToProcess> WhatFilesToProcess { get; set; }

        /// <summary>
        /// Length of a two-dimensional array is columns times rows, so this gives the total cell
        /// count. It needs Crops to have been built by a constructor first.
        /// </summary>
        public static int GetNumberOfCrops
        {
            get
            {
                return Crops.Length;
            }
        }
        /// <summary>
        /// Loads the overlay image, rebuilds Crops from the tiles folder, and then configures a
        /// watcher on path for *.jpg files. Parameter1 and Parameter2 are only stored here and
        /// passed on to ImageProcessing.saveData for each tile.
        /// </summary>
        public FolderWatcher(string path, string tilesPath, int p1, int p2, string overlay)
        {
            this.Overlay = new MagickImage(overlay);
            this.Correspondance = new List<KeyValuePair<(int, int), string>>();
            this.WhatFilesToProcess = new List<FileToProcess>();
            this.TilesPath = tilesPath;
            this.Path = path;
            this.Parameter1 = p1;
            this.Parameter2 = p2;
            // The tiles folder is created first when missing, so the directory scan below always
            // has a folder to read.
            if (!Directory.Exists(TilesPath))
            {
                Directory.CreateDirectory(TilesPath);
                scrutinizeDirectoryToSetCrops();
            }
            else
            {
                scrutinizeDirectoryToSetCrops();
            }

            watcher = new FileSystemWatcher();
            watcher.Path = path;
            /* Watch for changes in LastAccess and LastWrite times, and
               the renaming of files or directories. */
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                   | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.Filter = "*.jpg";
            // Sets the watcher's internal buffer to 64 KB (64 * 1024 bytes), which makes bursts of
            // created files less likely to overflow it and lose events.
            watcher.InternalBufferSize = 64 * 1024;

            // Only the boolean is used here. When IsThereStillAFalse reports nothing to do, the
            // Created handler is never attached and no worker thread starts, and the event is
            // treated as complete straight away.
            var (areThereSomeRemainingCrops, updatedNumberOfRemainingCrops) = IsThereStillAFalse();
            // Add event handlers.
            if (areThereSomeRemainingCrops)
            {
                // The handler is attached and the checking thread started before
                // EnableRaisingEvents is set, so both exist when the first Created event is
                // queued.
                watcher.Created += new FileSystemEventHandler(Watcher_Created);
                this.startCheckingIfThereIsAFileToProcess();
                watcher.EnableRaisingEvents = true;
                OnPause = false;
                startUploaderManagement();
            }
            else
            {
                Console.WriteLine("C'est termine");
                theEventIsCompleted(this);
            }

        }

        /// <summary>
        /// Derives the long-run step from how many tiles are already on disk, treating each step as
        /// a square grid of (step + 1) squared cells.
        /// </summary>
        public void setIncreaseStepRight()
        {
            DirectoryInfo dirS = new DirectoryInfo(TilesPath);
            int numberOfTilesFilledIn = dirS.GetFiles("*.jpg").Count();
            bool found = false;
            int stepFound = 0;
            // The loop stops at the first step whose (step + 1) squared exceeds the tile count, or
            // when stepFound reaches 20. Example: 10 tiles are not below 1, 4 or 9 but are below
            // 16, so the step is 3; 400 or more tiles leave it at 20.
            while (!found && stepFound <= 19)
            {
                if (numberOfTilesFilledIn < (stepFound + 1) * (stepFound + 1))
                {
                    found = true;
                }
                else
                {
                    stepFound++;
                }
            }
            SendResponse.IncreaseStep = stepFound;
        }

        /// <summary>
        /// Runs whenever the grid is judged complete, and either grows the mosaic for another
        /// long-run step or records that the event has finished.
        /// </summary>
        private static void theEventIsCompleted(FolderWatcher folder = null)
        {
            // Growth happens only in long-run mode, with a FolderWatcher supplied and a step of at
            // most 18, so increaseCropsForAnotherStep can raise the step to 19 at most. The
            // no-argument call in processingFile always takes the marker branch.
            if (SendResponse.LongRun && folder != null && SendResponse.IncreaseStep <= 18)
            {
                folder.increaseCropsForAnotherStep();
                // The simulation overlay and background are read from the overlays-and-backgrounds
                // folder that sits beside the event's background file.
                string whereIsTheExistingOverlay = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SendResponse.TheEvent.Background), Serialization.Constants.OverlaysAndBackgrounds, "OverlayForSimulation.jpg");
                string whereIsTheExistingBackground = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SendResponse.TheEvent.Background), Serialization.Constants.OverlaysAndBackgrounds, "BackgroundForSimulation.jpg");

                // Rows come before columns in this constructor call, and each is enlarged by the
                // new step.
                MosaicSimulation simulationIncrease = new MosaicSimulation(whereIsTheExistingOverlay, SendResponse.TheEvent.WhereToSaveMosaic, SendResponse.TheEvent.Rows + SendResponse.IncreaseStep, SendResponse.TheEvent.Columns + SendResponse.IncreaseStep, SendResponse.TheEvent.Parameter1, SendResponse.TheEvent.Parameter2, whereIsTheExistingBackground);
                string whereIsSimulation = simulationIncrease.createANewBackgroundForNextStepWithTiles(SendResponse.IncreaseStep);
                simulationIncrease.Dispose();
                folder.createBackgroundForNextStep(whereIsSimulation);
                folder.Overlay.Dispose();
                // Any exception while swapping the event's overlay and background files or
                // reloading the overlay is caught and ignored.
                try
                {
                    string newOverlay = System.IO.Path.Combine(Serialization.Constants.mosaicDirectory, SendResponse.TheEvent.Name, Serialization.Constants.OverlaysAndBackgrounds, "Overlay" + SendResponse.IncreaseStep.ToString() + ".jpg");
                    string newBackground = System.IO.Path.Combine(Serialization.Constants.mosaicDirectory, SendResponse.TheEvent.Name, Serialization.Constants.OverlaysAndBackgrounds, "Background" + SendResponse.IncreaseStep.ToString() + ".jpg");
                    // The event's overlay and background are replaced only when both step-specific
                    // files exist. Either way, Overlay is then reloaded from the event's overlay
                    // path.
                    if (File.Exists(newOverlay) && File.Exists(newBackground))
                    {
                        File.Delete(SendResponse.TheEvent.Overlay);
                        File.Delete(SendResponse.TheEvent.Background);
                        File.Copy(newOverlay, SendResponse.TheEvent.Overlay);
                        File.Copy(newBackground, SendResponse.TheEvent.Background);
                    }
                    folder.Overlay = new MagickImage(SendResponse.TheEvent.Overlay);
                }
                catch (Exception)
                {
                }
            }
            else if (!File.Exists(System.IO.Path.Combine(SendResponse.AppLocalFolderPath, SendResponse.TheEvent.Name + "_Completed.txt")))
            {
                // This branch runs when growth is not possible and no <Name>_Completed.txt marker
                // exists yet in the app-local folder. If the marker is already present nothing
                // happens, not even this reset. After the final step 19, long-run mode is switched
                // off and the step goes back to 0.
                if(SendResponse.IncreaseStep == 19)
                {
                    SendResponse.LongRun = false;
                    SendResponse.IncreaseStep = 0;
                }
                // The marker is an empty file; only its existence is checked, by the condition
                // above.
                File.WriteAllText(System.IO.Path.Combine(SendResponse.AppLocalFolderPath, SendResponse.TheEvent.Name + "_Completed.txt"), string.Empty);
            }
        }


        /// <summary>
        /// Raises the long-run step by one and rebuilds Crops so that only the newly added border
        /// needs filling.
        /// </summary>
        public void increaseCropsForAnotherStep()
        {
            SendResponse.IncreaseStep++;
            // Every previous cell is marked GENERATED, including cells that were IGNORED, and only
            // the new last column and last row are FREE. Example: a 4-column by 3-row event going
            // from step 0 to 1 gets a 5 by 4 grid with 12 GENERATED cells and 5 + 4 - 1 = 8 FREE
            // ones.
            FolderWatcher.Crops = new int[SendResponse.TheEvent.Columns + SendResponse.IncreaseStep, SendResponse.TheEvent.Rows + SendResponse.IncreaseStep];
            for (int j = 0; j < SendResponse.TheEvent.Columns + SendResponse.IncreaseStep - 1; j++)
            {
                for (int i = 0; i < SendResponse.TheEvent.Rows + SendResponse.IncreaseStep - 1; i++)
                {
                    FolderWatcher.Crops[j, i] = FolderWatcher.GENERATED;
                }
            }

            // The corner cell is set FREE by both loops.
            for (int j = 0; j < SendResponse.TheEvent.Columns + SendResponse.IncreaseStep; j++)
            {
                FolderWatcher.Crops[j, SendResponse.TheEvent.Rows + SendResponse.IncreaseStep - 1] = FolderWatcher.FREE;
            }
            for (int i = 0; i < SendResponse.TheEvent.Rows + SendResponse.IncreaseStep; i++)
            {
                FolderWatcher.Crops[SendResponse.TheEvent.Columns + SendResponse.IncreaseStep - 1, i] = FolderWatcher.FREE;
            }
        }

        public void createBackgroundForNextStep(string whereIsSimulation)
        {
            //We need to find the digital file to override
            DirectoryInfo dirS = new DirectoryInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SendResponse.TheEvent.Background), Serialization.Constants.digitalDirectory));

            // The newest file by LastWriteTime in the digital folder beside the background
            // supplies the base name, and the simulation image is copied next to it as
            // <name>.newstep.jpg. With an empty folder nothing is copied. File.Copy without the
            // overwrite flag throws if that name already exists.
            FileInfo[] filesS = dirS.GetFiles();
            FileInfo resultFile = null;
            if (filesS.Length > 0)
            {
                resultFile = filesS.OrderByDescending(f => f.LastWriteTime).First();
                string fileToOverride = System.IO.Path.Combine(dirS.FullName, System.IO.Path.GetFileNameWithoutExtension(resultFile.FullName) + ".newstep.jpg");
                File.Copy(whereIsSimulation, fileToOverride);
            }
        }

        /// <summary>
        /// Grows the grid while keeping each cell at the same [column, row] position. Array.Copy
        /// treats a multi-dimensional array as one row-major sequence, so column i starts at i *
        /// rows in the old array and at i * newRoNum in the new one. Example: going from 2x3 to 3x4
        /// copies old elements 3..5 to new positions 4..6. New cells start at 0, which is FREE.
        /// Both new sizes must be at least the current ones, or the copy runs out of range.
        /// </summary>
        public static void ResizeCrops(int newCoNum, int newRoNum)
        {
            int[,] tmp = new int[newCoNum, newRoNum];
            int ro = Crops.GetLength(1);
            for (int i = Crops.GetUpperBound(0); i >= 0; i--)
                Array.Copy(Crops, i * ro, tmp, i * newRoNum, ro);
            Crops = tmp;
        }
        private void scrutinizeDirectoryToSetCrops()
        {
            // In long-run mode the grid is enlarged by the step derived from the tile count;
            // otherwise it keeps the event's base size.
            int availableNumber = 0;
            if (SendResponse.LongRun)
            {
                setIncreaseStepRight();
                availableNumber = SendResponse.IncreaseStep;
            }
            // A new int array is already all zeros, the value of FREE, so the loop that follows
            // restates the default.
            Crops = new int[SendResponse.TheEvent.Columns + availableNumber, SendResponse.TheEvent.Rows + availableNumber];
            //Init Crops Variable
            for (int i = 0; i < SendResponse.TheEvent.Columns + availableNumber; i++)
            {
                for (int j = 0; j < SendResponse.TheEvent.Rows + availableNumber; j++)
                {
                    FolderWatcher.Crops[i, j] = FolderWatcher.FREE;
                }
            }

            // Ignored markers are *.txt files named like tiles. They are read only outside
            // long-run mode and only within the base grid, and a marker whose name does not parse
            // is skipped.
            if (!SendResponse.LongRun)
            {
                //Read the ignored directory if there is one to ignore tiles.
                if (Directory.Exists(System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory)))
                {
                    DirectoryInfo dirS = new DirectoryInfo(System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory));
                    foreach (FileInfo ignoredFile in dirS.GetFiles("*.txt"))
                    {
                        var (OK, (Column, Row)) = extractColumnAndRowFromName(System.IO.Path.GetFileNameWithoutExtension(ignoredFile.FullName));
                        if (OK)
                        {
                            if (Column < SendResponse.TheEvent.Columns && Row < SendResponse.TheEvent.Rows)
                            {
                                FolderWatcher.Crops[Column, Row] = FolderWatcher.IGNORED;
                            }
                        }
                    }
                }
            }
            //Read the directory where the tiles are stored
            DirectoryInfo dirSS = new DirectoryInfo(TilesPath);
            // This pass runs after the ignored pass, so a cell that has both a tile and an ignored
            // marker ends up GENERATED. A tile's sibling .txt file, when present, holds the source
            // picture path, which is restored into Correspondance.
            foreach (FileInfo f in dirSS.GetFiles("*.jpg"))
            {
                var (OK, (Column, Row)) = extractColumnAndRowFromName(System.IO.Path.GetFileNameWithoutExtension(f.FullName));
                if (OK && Column < SendResponse.TheEvent.Columns + availableNumber && Row < SendResponse.TheEvent.Rows + availableNumber)
                {
                    FolderWatcher.Crops[Column, Row] = FolderWatcher.GENERATED;
                    string filenameWithoutExtension = f.FullName.Replace(f.Extension, ".txt");
                    if (File.Exists(filenameWithoutExtension))
                    {
                        string correspondingImage = File.ReadAllText(filenameWithoutExtension);
                        this.Correspondance.Add(new KeyValuePair<(int, int), string>((Column, Row), correspondingImage));
                    }
                }
            }
        }
        public static bool IsFileReady(string filename)
        {
            // If the file can be opened for exclusive access it means that the file
            // is no longer locked by another process.
            try
            {
                // Opening with FileShare.None succeeds only when no other handle is open on the
                // file. The lock is held for 10 ms, and a file that opens but is empty still
                // counts as not ready.
                long fileSize = 0;
                using (FileStream inputStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fileSize = inputStream.Length;
                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(10));
                }
                return fileSize > 0 ? true : false;
            }
            catch (Exception)
            {
                // Any failure, such as a missing or locked file, reports not ready. Callers spin
                // on this method until it returns true.
                return false;
            }
        }

        /// <summary>
        /// Returns the first queued entry not yet processed, or (false, null) when there is none or
        /// the lookup throws.
        /// </summary>
        public (bool, FileToProcess) TellsIfThereIsAFile()
        {
            try
            {
                var whatFile = this.WhatFilesToProcess.FirstOrDefault(file => file != null && file.Processed.Equals(false));
                return (whatFile != null, whatFile);
            }
            catch (Exception e)
            {
                return (false, null);
            }
        }

        /// <summary>
        /// Turns one queued picture into tiles and marks the queue entry processed on every path.
        /// </summary>
        public void processingFile(FileToProcess e)
        {
            Console.WriteLine("On recoit : " + e.FileEvent.Name);
            string overlayPath = SendResponse.TheEvent.Overlay;
            string backgroundPath = string.Empty;
            string backgroundFolderDigital = string.Empty;
            if (SendResponse.TheEvent.Background != null && !SendResponse.TheEvent.Background.Equals(string.Empty))
            {
                backgroundPath = SendResponse.TheEvent.Background;
                backgroundFolderDigital = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(backgroundPath), Serialization.Constants.backgroundForDigitals);
            }
            // Events for the overlay, the background or the digital-background path are marked
            // processed without making any tiles.
            if (!e.FileEvent.FullPath.Equals(overlayPath) && !e.FileEvent.FullPath.Equals(backgroundPath) && !e.FileEvent.FullPath.Equals(backgroundFolderDigital))
            {
                // numberStillFalse is read once, so the loop makes at most min(numberStillFalse,
                // NumberOfTilesPerPicture) tiles from this picture. Example: 5 free cells with 3
                // tiles per picture give 3 tiles, while 2 free cells give 2.
                var (GoAhead, numberStillFalse) = IsThereStillAFalse();
                if (GoAhead)
                {
                    for (int z = 1; z <= numberStillFalse && z <= SendResponse.TheEvent.NumberOfTilesPerPicture; z++)
                    {
                        // PickRandomlyACrop has already marked the cell IN_PROCESS, which keeps
                        // other pickers from choosing it.
                        var (Column, Row) = this.PickRandomlyACrop();
                        try
                        {
                            // The mapping is recorded before processing, so the failure paths can
                            // remove exactly this pair.
                            this.Correspondance.Add(new KeyValuePair<(int, int), string>((Column, Row), e.FileEvent.FullPath));
                            //On guette que la copie est terminée.
                            do
                            {
                            }
                            while (!FolderWatcher.IsFileReady(e.FileEvent.FullPath));

                            // The tile inputs go through the static ImageProcessing.saveData
                            // before the worker is created. Start followed by Join makes each tile
                            // finish before the next cell is picked.
                            ImageProcessing.saveData(e.FileEvent.FullPath, this.TilesPath, Column, Row, this.Parameter1, this.Parameter2, this, false);
                            ThreadForImageProcessing improc = new ThreadForImageProcessing();
                            //Appel à la méthode du PoolThread.
                            improc.Start();
                            improc.Join();
                            Console.WriteLine("On a fini d'attendre");
                            // On success the cell becomes GENERATED and completion is checked.
                            // Outside long-run mode, the watcher is stopped before the completion
                            // handler runs.
                            if (improc.DidItFinishGreat)
                            {
                                FolderWatcher.Crops[Column, Row] = FolderWatcher.GENERATED;
                                e.Processed = true;
                                if (this.AreTheyAllGenerated())
                                {
                                    Console.WriteLine("C'est termine en fin de tuile.");
                                    if (!SendResponse.LongRun)
                                    {
                                        this.stopWatching();
                                    }
                                    theEventIsCompleted(this);
                                }
                            }
                            else
                            {
                                // On a reported failure the cell returns to FREE and its mapping
                                // is dropped. The entry is still marked processed, so it is not
                                // picked up again.
                                FolderWatcher.Crops[Column, Row] = FolderWatcher.FREE;
                                this.Correspondance.Remove(new KeyValuePair<(int, int), string>((Column, Row), e.FileEvent.FullPath));
                                e.Processed = true;
                            }
                        }
                        catch (Exception ce)
                        {
                            // Applies the same rollback to exceptions thrown anywhere in this
                            // iteration.
                            FolderWatcher.Crops[Column, Row] = FolderWatcher.FREE;
                            this.Correspondance.Remove(new KeyValuePair<(int, int), string>((Column, Row), e.FileEvent.FullPath));
                            e.Processed = true;
                        }
                    }
                }
                else
                {
                    // With nothing left to fill, watching stops and the completion handler runs
                    // without a folder, so it can only write the marker.
                    Console.WriteLine("C'est termine.");
                    this.stopWatching();
                    theEventIsCompleted();
                }
            }
            else e.Processed = true;
            Console.WriteLine("On a traite : " + e.FileEvent.Name);
        }



        /// <summary>
        /// Queues each created *.jpg except files named exactly Overlay.jpg or Background.jpg; this
        /// comparison is case-sensitive. No tile work happens inside this handler.
        /// </summary>
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            if (!(e.Name.Equals("Overlay.jpg") || e.Name.Equals("Background.jpg")))
            {
                this.WhatFilesToProcess.Add(new FileToProcess() { Processed = false, FileEvent = e });
            }
        }

        private (bool, int) IsThereStillAFalse()
        {
            // In demo mode the answer is whether fewer than 15% of cells are GENERATED or IGNORED,
            // and the count returned is every other cell, IN_PROCESS included. Example: 100 cells
            // with 14 done gives 0.14 < 0.15, so (true, 86); with 15 done it gives (false, 85).
            if (SendResponse.ID.IsDemoActivated)
            {
                int totalNumberOfCrops = Crops.Length;
                int goodCrops = 0;
                foreach (int element in Crops)
                {
                    if (element == FolderWatcher.GENERATED || element == FolderWatcher.IGNORED)
                    {
                        goodCrops++;
                    }
                }
                double rockBottomNecessary = 0.15; //15%
                return (((goodCrops * 1.0) / totalNumberOfCrops) < rockBottomNecessary, totalNumberOfCrops - goodCrops);
            }
            else
            {
                // Outside demo mode it returns true with the number of FREE cells for as long as
                // any remain.
                int numberDeFalse = 0;
                foreach (int element in Crops)
                {
                    if (element == FolderWatcher.FREE)
                    {
                        numberDeFalse++;
                    }
                }
                if (numberDeFalse == 0)
                {
                    return (false, 0);
                }
                else
                {
                    return (true, numberDeFalse);
                }
            }
        }

        private bool AreTheyAllGenerated()
        {
            int numberDeTrue = 0;
            foreach (int element in Crops)
            {
                if (element == FolderWatcher.GENERATED)
                {
                    numberDeTrue++;
                }
            }
            // Returning true needs every cell to be GENERATED, so any IGNORED or IN_PROCESS cell
            // leads to false. The tile files on disk plus the ignored markers must also add up to
            // the cell count.
            if (numberDeTrue == Crops.Length)
            {
                DirectoryInfo dirS = new DirectoryInfo(TilesPath);
                FileInfo[] filesS = dirS.GetFiles("*.jpg");
                int numberOfTiles = filesS.Length;
                int numberOfIgnoredTiles = 0;
                string ignoredTilesPath = System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory);
                if (Directory.Exists(ignoredTilesPath))
                {
                    DirectoryInfo dirIgnored = new DirectoryInfo(ignoredTilesPath);
                    filesS = dirIgnored.GetFiles("*.txt");
                    numberOfIgnoredTiles = filesS.Length;
                }
                if (numberOfTiles + numberOfIgnoredTiles == Crops.Length)
                {
                    return true;
                }

                // When the counts disagree, cells marked GENERATED that have no tile file are
                // reopened. Events are disabled meanwhile, and IN_PROCESS is borrowed as a
                // temporary mark for cells whose file exists.
                this.watcher.EnableRaisingEvents = false;
                //On va remettre ON_PROCESS à la place de GENERATED
                foreach (var file in dirS.GetFiles("*.jpg"))
                {
                    var (result, (Column, Row)) = extractColumnAndRowFromName(file.Name);
                    if (result)
                    {
                        // extractColumnAndRowFromName strips the extension itself, so file.Name
                        // can be passed whole.
                        Crops[Column, Row] = FolderWatcher.IN_PROCESS;
                    }
                }


                //On cherche tous ceux qui sont en erreur
                for (int X = 0; X < Crops.GetLength(0); X++)
                {
                    for (int Y = 0; Y < Crops.GetLength(1); Y++)
                    {
                        // A cell still GENERATED after the marking pass has no tile file, so it
                        // goes back to FREE and its first mapping is removed. The cells marked in
                        // that pass revert to GENERATED. Example: a 3 by 3 grid, all GENERATED,
                        // with 8 tiles and no ignored markers frees the one cell lacking a file.
                        if (Crops[X, Y] == FolderWatcher.GENERATED)
                        {
                            //L'image est en erreur
                            Crops[X, Y] = FolderWatcher.FREE;
                            try
                            {
                                var ienumCrops = this.Correspondance.Where((uplet) => uplet.Key.Item1 == X && uplet.Key.Item2 == Y);
                                string fileName = string.Empty;
                                foreach (KeyValuePair<(int, int), string> correspondingValue in ienumCrops)
                                {
                                    fileName = correspondingValue.Value;
                                    break;
                                }
                                // KeyValuePair equality compares both the cell and the path, so
                                // only the pair looked up above is removed.
                                this.Correspondance.Remove(new KeyValuePair<(int, int), string>((X, Y), fileName));
                            }
                            catch (Exception e)
                            {
                                //Nothing
                            }
                        }
                        else if (Crops[X, Y] == FolderWatcher.IN_PROCESS)
                        {
                            Crops[X, Y] = FolderWatcher.GENERATED;
                        }
                    }
                }
                this.watcher.EnableRaisingEvents = true;
                return false; //alors que le nombre de fichiers correspond, mais en vérité il faut quand même reboucher encore des trous...
            }
            return false;

        }


        /// <summary>
        /// Draws random cells until one is FREE, then reserves it as IN_PROCESS. It only returns
        /// once a FREE cell turns up, so callers confirm first that free cells exist. The draw
        /// range is the current grid size, enlarged by IncreaseStep in long-run mode.
        /// </summary>
        public (int, int) PickRandomlyACrop()
        {
            Random r = new Random();
            bool Exit = false;
            int Column = 0;
            int Row = 0;
            while (Exit == false)
            {
                if (!SendResponse.LongRun)
                {
                    Column = r.Next(SendResponse.TheEvent.Columns);
                    Row = r.Next(SendResponse.TheEvent.Rows);
                }
                else
                {
                    Column = r.Next(SendResponse.TheEvent.Columns + SendResponse.IncreaseStep);
                    Row = r.Next(SendResponse.TheEvent.Rows + SendResponse.IncreaseStep);
                }
                if (FolderWatcher.Crops[Column, Row] == FolderWatcher.FREE)
                {
                    FolderWatcher.Crops[Column, Row] = FolderWatcher.IN_PROCESS;
                    Exit = true;
                }

            }
            return (Column, Row);
        }

        /// <summary>
        /// Clears the run flags of the uploader and checking workers, detaches the watcher,
        /// replaces the queue with an empty list and blanks both paths. With Path empty,
        /// PickAndCopyAnImageRandomly does nothing afterwards. Because watcher becomes null,
        /// restartWatching cannot follow this call.
        /// </summary>
        public void stopWatching()
        {
            UploaderManagement.IsRunning = false;
            CheckingIfThereIsAFileToProcess.IsRunning = false;
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher = null;
                WhatFilesToProcess = null;
                GC.Collect();
                WhatFilesToProcess = new List<FileToProcess>();
            }
            OnPause = false;
            TilesPath = string.Empty;
            Path = string.Empty;
        }
        /// <summary>
        /// Unlike stopWatching, this keeps the watcher, the queue and the paths, so restartWatching
        /// can resume. Nothing happens when no watcher exists.
        /// </summary>
        public void pauseWatching()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                OnPause = true;
                UploaderManagement.IsRunning = false;
                CheckingIfThereIsAFileToProcess.IsRunning = false;
            }
        }

        /// <summary>
        /// Needs a non-null watcher, so it can only follow pauseWatching. The new list discards any
        /// queued entries. A new checking thread is started, and a new uploader thread too when
        /// uploads are on.
        /// </summary>
        public void restartWatching()
        {
            watcher.EnableRaisingEvents = true;
            OnPause = false;
            startUploaderManagement();
            WhatFilesToProcess = new List<FileToProcess>();
            startCheckingIfThereIsAFileToProcess();
        }

        /// <summary>
        /// Starts a background thread only when the event must upload. The event name is passed
        /// through the static UploaderManagement.saveData before the thread runs.
        /// </summary>
        public static void startUploaderManagement()
        {
            //On envoie sur Amazon si besoin
            if (SendResponse.TheEvent.MustUpload)
            {
                UploaderManagement.saveData(SendResponse.TheEvent.Name);
                Thread theSendingThread = new Thread(UploaderManagement.Run);
                theSendingThread.Start();
            }
        }

        /// <summary>
        /// Each call stores this instance in CheckingIfThereIsAFileToProcess and then starts a new
        /// thread.
        /// </summary>
        public void startCheckingIfThereIsAFileToProcess()
        {
            CheckingIfThereIsAFileToProcess.saveData(this);
            Thread checkingTheContent = new Thread(CheckingIfThereIsAFileToProcess.Run);
            checkingTheContent.Start();
        }

        /// <summary>
        /// Clears a tile named like C&lt;col&gt;R&lt;row&gt; so its cell can be refilled; tiles
        /// with an ignored marker are refused. The source picture recorded in Correspondance, its
        /// copy in the cropped folder and the .WT tag file are all deleted before the tile itself
        /// is checked. They are therefore removed even when the method then returns false because
        /// the tile file is missing.
        /// </summary>
        public bool deleteACrop(string name)
        {
            var (Ok, (Column, Row)) = FolderWatcher.extractColumnAndRowFromName(name);
            if (Ok)
            {
                if (!File.Exists(System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory, name.Replace(System.IO.Path.GetExtension(name), ".txt"))))
                {
                    var ienumCrops = this.Correspondance.Where((uplet) => (uplet.Key.Item1 == Column && uplet.Key.Item2 == Row));
                    string fileName = string.Empty;
                    foreach (KeyValuePair<(int, int), string> correspondingValue in ienumCrops)
                    {
                        fileName = correspondingValue.Value;
                        break;
                    }
                    // With no mapping, fileName stays empty and File.Exists returns false, so no
                    // source file is deleted.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    //On supprime dans le dossier cropped la correspondance. / On le fait généralement à la fin pour le moment...
                    string pathCropped = System.IO.Path.Combine(TilesPath.Replace(Serialization.Constants.tilesDirectory, Serialization.Constants.croppedDirectory), System.IO.Path.GetFileName(fileName));
                    if (File.Exists(pathCropped))
                    {
                        File.Delete(pathCropped);
                    }

                    //On supprime le fichier de tag.
                    string tagTileFile = System.IO.Path.Combine(TilesPath, name.Replace(System.IO.Path.GetExtension(name), ".WT"));
                    if (File.Exists(tagTileFile))
                    {
                        File.Delete(tagTileFile);
                    }

                    // Only when the tile file exists are the tile, its .txt mapping file, the cell
                    // state and the in-memory mapping all reset.
                    if (File.Exists(System.IO.Path.Combine(TilesPath, name)))
                    {
                        File.Delete(System.IO.Path.Combine(TilesPath, name));
                        if (File.Exists(System.IO.Path.Combine(TilesPath, name.Replace(System.IO.Path.GetExtension(name), ".txt"))))
                        {
                            File.Delete(System.IO.Path.Combine(TilesPath, name.Replace(System.IO.Path.GetExtension(name), ".txt")));
                        }
                        Crops[Column, Row] = FolderWatcher.FREE;
                        this.Correspondance.Remove(new KeyValuePair<(int, int), string>((Column, Row), fileName));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Frees the cell of a tile whose file is already gone from TilesPath, without deleting
        /// anything on disk. Cells with an ignored marker or an existing tile file are left as they
        /// are.
        /// </summary>
        public void deleteACropWithoutRunning(string name)
        {
            var (Ok, (Column, Row)) = FolderWatcher.extractColumnAndRowFromName(name);
            if (Ok && !File.Exists(System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory, name.Replace(System.IO.Path.GetExtension(name), ".txt"))))
            {
                var ienumCrops = this.Correspondance.Where((uplet) => (uplet.Key.Item1 == Column && uplet.Key.Item2 == Row));
                string fileName = string.Empty;
                foreach (KeyValuePair<(int, int), string> correspondingValue in ienumCrops)
                {
                    fileName = correspondingValue.Value;
                    break;
                }

                if (!File.Exists(System.IO.Path.Combine(TilesPath, name)))
                {
                    Crops[Column, Row] = FolderWatcher.FREE;
                    this.Correspondance.Remove(new KeyValuePair<(int, int), string>((Column, Row), fileName));
                }
            }
        }
        /// <summary>
        /// Fills one named tile on demand from a random picture in the watched folder, whatever
        /// state the cell had, and returns "done" or an error message. The cell is set to
        /// IN_PROCESS before the folder is checked, and it stays IN_PROCESS after the
        /// missing-folder and no-picture returns; only a processing failure sets it back to FREE.
        /// </summary>
        public string CoverATile(string name)
        {
            var (Resul, (Column, Row)) = extractColumnAndRowFromName(name);
            if (Resul)
            {
                if (SendResponse.TheEvent != null)
                {
                    if (!File.Exists(System.IO.Path.Combine(TilesPath, Serialization.Constants.ignoredDirectory, name.Replace(System.IO.Path.GetExtension(name), ".txt"))))
                    {
                        Crops[Column, Row] = FolderWatcher.IN_PROCESS;
                        if (Directory.Exists(this.Path))
                        {
                            DirectoryInfo dirS = new DirectoryInfo(this.Path);
                            // The overlay is always excluded. For digital events, the background
                            // and any file named like the digital-background constant are excluded
                            // too.
                            var allPictures = dirS.GetFiles("*.jpg").ToArray()
                                .Where(file => !file.FullName.Equals(SendResponse.TheEvent.Overlay));
                            if (SendResponse.TheEvent.IsItADigitalEvent)
                            {
                                allPictures = allPictures.ToArray().Where(file =>
                               !file.FullName.Equals(SendResponse.TheEvent.Background) && !file.Name.Equals(Serialization.Constants.backgroundForDigitals));
                            }

                            if (allPictures.Count() > 0)
                            {
                                Random r = new Random();
                                int chosen = r.Next(allPictures.Count());
                                string fileName = allPictures.ToArray()[chosen].FullName;
                                this.Correspondance.Add(new KeyValuePair<(int, int), string>((Column, Row), fileName));

                                do
                                {

                                }
                                while (!FolderWatcher.IsFileReady(fileName));


                                // Uses the same synchronous worker pattern as processingFile, but
                                // with true as the last argument.
                                ImageProcessing.saveData(fileName, this.TilesPath, Column, Row, this.Parameter1, this.Parameter2, this, true);
                                ThreadForImageProcessing improc = new ThreadForImageProcessing();
                                //Appel à la méthode du PoolThread.
                                improc.Start();
                                Console.WriteLine("On attend");
                                improc.Join();
                                Console.WriteLine("On a fini d'attendre");

                                if (improc.DidItFinishGreat)
                                {
                                    FolderWatcher.Crops[Column, Row] = FolderWatcher.GENERATED;
                                    if (this.AreTheyAllGenerated())
                                    {
                                        Console.WriteLine("C'est termine en fin de tuile.");
                                        if (!SendResponse.LongRun)
                                        {
                                            this.stopWatching();
                                        }
                                        theEventIsCompleted(this);
                                    }
                                    return "done";
                                }
                                else
                                {
                                    FolderWatcher.Crops[Column, Row] = FolderWatcher.FREE;
                                    this.Correspondance.Remove(new KeyValuePair<(int, int), string>((Column, Row), fileName));
                                    return "Error while processing the tile: " + improc.ExceptionError;
                                }
                            }
                            return "Error: There is no picture I can use to cover the tile.";
                        }
                        return "Error: The folder " + this.Path + " does not exist.";
                    }
                    return "Error: The tile " + name + " is a tile that should be ignored.";
                }
                return "Error: The name of the tile is wrong";
            }
            return "Error: The name of the tile is wrong";
        }
        /// <summary>
        /// Parses a name of the form C&lt;column&gt;R&lt;row&gt; into zero-based indexes. Example:
        /// "C3R12.jpg" loses its extension; the text before the first R is "C3", and removing every
        /// C leaves "3". The text after R is "12", so the result is (true, (2, 11)). A name without
        /// R, or with non-numeric parts, gives (false, (0, 0)). No range check is made, so "C0R1"
        /// yields (-1, 0).
        /// </summary>
        public static (bool, (int, int)) extractColumnAndRowFromName(string name)
        {
            name = System.IO.Path.GetFileNameWithoutExtension(name);
            if (name.IndexOf("R") < 0)
            {
                return (false, (0, 0));
            }
            string extractedColumnString = name.Remove(name.IndexOf("R"));
            extractedColumnString = extractedColumnString.Replace("C", "");
            int extractedColumn = 0;
            try
            {
                extractedColumn = int.Parse(extractedColumnString);
            }
            catch (Exception ei)
            {
                return (false, (0, 0));
            }

            string extractedRowString = name.Substring(name.IndexOf("R") + 1);
            int extractedRow = 0;
            try
            {
                extractedRow = int.Parse(extractedRowString);
            }
            catch (Exception ei)
            {
                return (false, (0, 0));
            }
            return (true, (extractedColumn - 1, extractedRow - 1));
        }

        /// <summary>
        /// Counts FREE cells only, so IN_PROCESS, GENERATED and IGNORED cells are not counted as
        /// left. Before any grid exists, it returns the base Columns * Rows.
        /// </summary>
        public int howManyCropsAreLeft()
        {
            if (Crops != null)
            {
                int result = 0;
                //On obtient le nombre de crops totales moins le nombre de IN_PROCESS. Somme (C-IN_PROCESS)
                foreach (int element in Crops)
                {
                    if (element == FolderWatcher.FREE)
                    {
                        result++;
                    }
                }
                return result;
            }
            else
            {
                return (SendResponse.TheEvent.Columns * SendResponse.TheEvent.Rows);
            }
        }

        /// <summary>
        /// Duplicates a random picture from the watched folder under a new name, excluding the
        /// overlay, the background and the digital-background path. The copy is a *.jpg in the
        /// watched folder, so the watcher sees it as a new file and queues it like any other
        /// picture.
        /// </summary>
        internal void PickAndCopyAnImageRandomly()
        {
            try
            {
                if (this.Path != null && !Path.Equals(string.Empty))
                {
                    DirectoryInfo dirS = new DirectoryInfo(this.Path);
                    FileInfo[] allPictures = null;
                    string toExclude = SendResponse.TheEvent.Overlay;
                    string toExcludeBackground = string.Empty;
                    string toExcludeBackgroundForTimeBased = string.Empty;
                    if (SendResponse.TheEvent.Background != null)
                    {
                        toExcludeBackground = SendResponse.TheEvent.Background;
                        if (!toExcludeBackground.Equals(string.Empty))
                        {
                            toExcludeBackgroundForTimeBased = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(toExcludeBackground), Serialization.Constants.backgroundForDigitals);
                        }
                    }

                    if (SendResponse.TheEvent != null)
                    {
                        allPictures = dirS.GetFiles("*.jpg").Where(afile =>
                        !afile.FullName.Equals(toExclude) && !afile.FullName.Equals(toExcludeBackground) && !afile.FullName.Equals(toExcludeBackgroundForTimeBased)).ToArray();
                    }
                    else
                    {
                        allPictures = dirS.GetFiles("*.jpg");
                    }

                    // With no candidates, r.Next(0) returns 0 and indexing the empty array throws;
                    // the catch below absorbs this, so nothing is copied.
                    Random r = new Random();
                    int index = r.Next(allPictures.Count());
                    FileInfo picture = allPictures[index];
                    string typeExtension = System.IO.Path.GetExtension((picture.Name));
                    // An "x" is added before the extension until the name is unused: IMG.jpg
                    // becomes IMGx.jpg, then IMGxx.jpg. Replace acts on every occurrence of the
                    // extension text in the full path.
                    string path = picture.FullName.Replace(typeExtension, "x" + typeExtension);
                    while (File.Exists(path))
                    {
                        path = path.Replace(typeExtension, "x" + typeExtension);
                    }
                    picture.CopyTo(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears every mapping and replaces the grid with a base-size one. The new int array is
        /// all zeros, so every cell starts FREE and the grid loses any IncreaseStep growth.
        /// </summary>
        public void Empty()
        {
            this.Correspondance = new List<KeyValuePair<(int, int), string>>();
            //On rentre toutes les cases disponibles.
            FolderWatcher.Crops = new int[SendResponse.TheEvent.Columns, SendResponse.TheEvent.Rows];
        }

        /// <summary>
        /// Releases only the overlay image.
        /// </summary>
        public void Dispose()
        {
            Overlay.Dispose();
        }
    }
}
