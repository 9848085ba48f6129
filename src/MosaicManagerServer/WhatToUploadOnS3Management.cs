using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Serialization;

namespace MosaicManagerServer {
    /// <summary>
    /// This class manage the file which the Uploader Management uses to know what to upload to S3.
    /// </summary>
    public class WhatToUploadOnS3Management {

        /// <summary>
        /// This is the name of the file I am using to save the number of tiles I did not upload yet.
        /// </summary>
        private const string nameOfFile = "whatToUpload.txt";

        /// <summary>
        /// When true the method addANewStepToUpload can write in the file.
        /// </summary>
        public static bool CanAddAStep { get; set; } = true;

        /// <summary>
        /// Only one thread at a time appends a step to the file or rewrites it.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// This method adds a new tile to the file.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <param name="Column">The column of the tile to add.</param>
        /// <param name="Row">The row of the tile to add.</param>
        public static void addANewStepToUpload(string nameOfEvent, int Column, int Row) {
            while(!CanAddAStep) Thread.Sleep(10);
            lock(fileLock) {
                try {
                    FileStream fs = new FileStream(Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile), FileMode.Append, FileAccess.Write, FileShare.Read);
                    StreamWriter r = new StreamWriter(fs);
                    string newLine = string.Format(Constants.NameFormat, Column, Row);
                    r.WriteLine(newLine);
                    r.Dispose();
                    fs.Dispose();
                } catch(Exception) {
                }
            }
        }

        /// <summary>
        /// It finds the first file which is to be uploaded to S3.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <param name="after">It means: I don't want the file AFTER. If it is empty, it will take the first file in the file.</param>
        /// <returns></returns>
        public static (bool, string) getFirstStep(string nameOfEvent, string after = "") {
            string path = Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile);
            if(File.Exists(path)) {
                try {
                    FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Write);
                    StreamReader r = new StreamReader(fs);
                    string result = string.Empty;
                    if(after.Equals(string.Empty)) {
                        result = r.ReadLine();
                    } else {
                        while(!result.Equals(after) && !r.EndOfStream) {
                            result = r.ReadLine();
                        }
                        if(!r.EndOfStream) {
                            result = r.ReadLine();
                        } else {
                            result = null;
                        }
                    }
                    r.Dispose();
                    fs.Dispose();
                    if(result == null) {
                        return (false, "");
                    } else {
                        return (true, result);
                    }
                } catch(Exception ex) {
                    return (false, ex.Message);
                }
            } else {
                return (false, "");
            }
        }

        /// <summary>
        /// Erase a step from the file once it has been uploaded.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <param name="step">The step to erase.</param>
        public static void eraseStep(string nameOfEvent, string step) {
            lock(fileLock) {
                try {
                    CanAddAStep = false;
                    string path = Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile);
                    string[] lines = File.ReadAllLines(path);
                    int index = Array.IndexOf(lines, step);
                    File.WriteAllLines(path, lines.Where((line, i) => i != index));
                    CanAddAStep = true;
                } catch(Exception) {
                    CanAddAStep = true;
                }
            }
        }

        /// <summary>
        /// This method is used to upload ALL the files about a tile to S3.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <param name="CR">The name of the tile without underscore and dat ending.</param>
        /// <returns></returns>
        public static bool uploadAllFilesOfAMosaicStep(string nameOfEvent, string CR) {
            if(!CR.Equals(string.Empty)) {
                try {
                    ProduceJSon JSonSchema = null;
                    string pathOfJSon = string.Empty;
                    string jsonDirectory = Path.Combine(Constants.mosaicDirectory, nameOfEvent, Constants.jsonDirectoryForSocialVideo);
                    //Mi levo di torno le informazioni del file .JSon (da jsonDirectoryForSocialVideo) perché poi il file va inserito nel bucket remoto.
                    if(Directory.Exists(jsonDirectory)) {
                        DirectoryInfo di = new DirectoryInfo(jsonDirectory);
                        var files = di.GetFiles("*" + CR + "_*.prod*");
                        if(files.Length > 0) {
                            pathOfJSon = files[0].FullName;
                            JSonSchema = JsonConvert.DeserializeObject<ProduceJSon>(File.ReadAllText(files[0].FullName));
                        }
                    }

                    //Inserisco in S3 il file Background
                    DirectoryInfo d = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, nameOfEvent, Constants.digitalDirectory));
                    var fi = d.GetFiles("*" + CR + "_*.jpg");
                    bool ok = false;
                    if(fi.Length > 0) {
                        var pathToFile = SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.digitalDirectory + "/" + fi[0].Name;
                        ok = AmazonS3Uploader.UploadFile(pathToFile, fi[0].FullName).Item1;
                        if(ok) {
                            if(JSonSchema != null) {
                                JSonSchema.S3PathToBackground = new PathAndBucket() { PathToFile = pathToFile, Bucket = "soft-mosaic-data" };
                            }
                        }
                    } else {
                        ok = true;
                    }

                    //Inserisco in S3 il file WT
                    d = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, nameOfEvent, Constants.tilesDirectory));
                    fi = d.GetFiles("*" + CR + ".WT");
                    if(fi.Length > 0) {
                        var md5 = SendResponse.getMD5(fi[0].FullName);
                        var filename = Path.GetFileNameWithoutExtension(fi[0].Name) + "_" + md5 + ".jpg";
                        filename = SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.tilesDirectory + "/" + filename;
                        var result = AmazonS3Uploader.UploadFile(filename, fi[0].FullName);
                        ok = ok && result.Item1;
                        if(ok) {
                            if(JSonSchema != null) {
                                JSonSchema.S3PathToTile = new PathAndBucket() { PathToFile = filename, Bucket = "soft-mosaic-data" };
                            }
                        }
                    }

                    //Inserisco in S3 il file TXT (aws)
                    fi = d.GetFiles("*" + CR + ".txt");
                    if(fi.Length > 0) {
                        try {
                            var text = File.ReadAllText(fi[0].FullName);
                            var filename = CR + "_" + SendResponse.getMD5(text) + ".jpg";
                            filename = SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsSourcesDirectory + "/" + filename;
                            var result = AmazonS3Uploader.UploadFile(filename, text);
                            ok = ok && result.Item1;
                            if(ok) {
                                if(JSonSchema != null) {
                                    JSonSchema.S3PathToSource = new PathAndBucket() { PathToFile = filename, Bucket = "soft-mosaic-data" };
                                }
                            }


                            var pathOfCroppedSource = Path.Combine(Path.GetDirectoryName(text), Constants.croppedDirectory, Path.GetFileName(text));
                            filename = SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsCroppedDirectory + "/" + CR + "_" + SendResponse.getMD5(pathOfCroppedSource) + ".jpg";
                            result = AmazonS3Uploader.UploadFile(filename, pathOfCroppedSource);
                            ok = ok && result.Item1;
                            if(ok) {
                                if(JSonSchema != null) {
                                    JSonSchema.S3PathToCroppedSource = new PathAndBucket() { PathToFile = filename, Bucket = "soft-mosaic-data" };
                                    AmazonS3Deletion.DeleteCacheForATile(nameOfEvent, CR);
                                }
                            } else if(ok) {
                                AmazonS3Deletion.DeleteCacheForATile(nameOfEvent, CR);
                            }
                        } catch(Exception) {
                            ok = false;
                        }
                    }

                    if(JSonSchema != null && ok) {
                        var finalText = JsonConvert.SerializeObject(JSonSchema);
                        File.WriteAllText(pathOfJSon, finalText);
                        var nameOfFile1 = Path.GetFileName(pathOfJSon).Replace(CR + "_", "");
                        ok = AmazonS3Uploader.UploadFileWithBucket("soft-mosaic-remote", "MosaicManager/" + SendResponse.UniqueID + "/" + nameOfEvent + "/" + nameOfFile1, pathOfJSon).Item1;
                    }

                    return ok;
                } catch(Exception) {
                    return false;
                }
            } else {
                return true;
            }
        }

        /// <summary>
        /// This method reads the whole MosaicFile.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <returns>It returns the content of the file. Otherwise returns the exception message.</returns>
        public static string getAllFile(string nameOfEvent) {
            try {
                FileStream fs = new FileStream(Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile), FileMode.Open, FileAccess.Read, FileShare.Write);
                StreamReader r = new StreamReader(fs);
                string content = r.ReadToEnd();
                r.Close();
                fs.Close();
                return content;
            } catch(Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// This method recreates the MosaicFile from the tiles.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <returns></returns>
        public static string recreateFileFromTiles(string nameOfEvent) {
            try {
                var path = Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile);
                var di = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, nameOfEvent, Constants.tilesDirectory));
                var files = di.GetFiles("*.txt");
                var s = string.Empty;
                foreach(var f in files) {
                    s += f.Name.Replace(Path.GetExtension(f.Name), "") + Environment.NewLine;
                }
                File.WriteAllText(path, s);
                return "done";
            } catch(Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// This method deletes the MosaicFile.
        /// </summary>
        /// <param name="nameOfEvent">The event's name.</param>
        /// <returns>It returns done if all is working well. Otherwise returns the exception message.</returns>
        public static string deleteAllTiles(string nameOfEvent) {
            try {
                var path = Path.Combine(Constants.mosaicDirectory, nameOfEvent, nameOfFile);
                if(File.Exists(path)) {
                    File.Delete(path);
                }
                return "done";
            } catch(Exception ex) {
                return ex.Message;
            }
        }
    }
}
