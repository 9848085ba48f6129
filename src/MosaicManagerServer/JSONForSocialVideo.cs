/*
 * Writes one JSON record per background step, giving the tile's cell, step number and pixel
 * position in the background, into the event's social-video folder.
 */
using Newtonsoft.Json;
using Serialization;
using System;
using System.IO;

namespace MosaicManagerServer
{
    public static class JSONForSocialVideo
    {
        /// <summary>
        /// column and row are 1-based, so the upper-left corner is (column - 1) * width; for
        /// example, column 3 with 307 px cells starts at x = 614. Each step gets its own file,
        /// named from Constants.NameFormat for the cell plus _&lt;pas&gt;.prodmm. Any failure is
        /// ignored.
        /// </summary>
        public static void createJSonOnDisk(int pas, int column, int row, string iD, string Name, int width, int height, int backgroundWidth, int backgroundHeight)
        {
            try
            {
                int upperLeftX = (column - 1)* width;
                int upperLeftY = (row - 1)* height;
                string jsonString = JsonConvert.SerializeObject(new ProduceJSon()
                {
                    Pas = pas,
                    Column = column,
                    Row = row,
                    ID = iD,
                    Name = Name,
                    Pos = new PositionJson()
                    {
                        BackgroundHeight = backgroundHeight,
                        BackgroundWidth = backgroundWidth,
                        TileHeight = height,
                        TileWidth = width,
                        UpperLeftX = upperLeftX,
                        UpperLeftY = upperLeftY
                    }
                });
                string pathToJSon = Path.Combine(Constants.mosaicDirectory, Name, Constants.jsonDirectoryForSocialVideo);
                if (!Directory.Exists(pathToJSon))
                {
                    Directory.CreateDirectory(pathToJSon);
                }
                pathToJSon = Path.Combine(pathToJSon, string.Format("{0}_{1}.prodmm", string.Format(Constants.NameFormat, column, row), pas));
                File.WriteAllText(pathToJSon, jsonString);
            }
            catch(Exception)
            {
            }
        }
    }
}
