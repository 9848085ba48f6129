/*
 * Deletes event data from the S3 data bucket under keys of the form UniqueID/event/subfolder,
 * taken from SendResponse.UniqueID and the folder names in Constants. Each method builds its own
 * client from AWSCredential in the EU West 1 region, runs its deletes, disposes the client and
 * returns "done". An AmazonS3Exception is returned as its message text instead, so callers tell
 * success from failure by comparing the result with "done".
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.IO;
using Serialization;

namespace MosaicManagerServer
{
    public class AmazonS3Deletion
    {
        private const string bucketNameData = "example-app-data";
        private const string bucketNameRemote = "example-app-remote";

        public static string DeleteAnEventOnS3(string nameOfEvent)
        {
            IAmazonS3 clientS3;
            try
            {
                clientS3 = new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.EUWest1);
                // Delete(true) removes every object under the prefix, not only direct children.
                // The five folders go one after another, so an exception on one skips the rest.
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.digitalDirectory).Delete(true);
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.tilesDirectory).Delete(true);
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsSourcesDirectory).Delete(true);
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsCroppedDirectory).Delete(true);
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsCacheDirectory).Delete(true);
                clientS3.Dispose();
                return "done";
            }
            catch (AmazonS3Exception e)
            {
                // The error is handed back as a string rather than rethrown; only S3 exceptions
                // are caught here.
                return e.Message;
            }
        }

        public static string DeleteCacheOnS3(string nameOfEvent)
        {
            IAmazonS3 clientS3;
            try
            {
                clientS3 = new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.EUWest1);
                new S3DirectoryInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/" + nameOfEvent + "/" + Constants.awsCacheDirectory).Delete(true);
                clientS3.Dispose();
                return "done";
            }
            catch (AmazonS3Exception e)
            {
                return e.Message;
            }
        }
        public static string DeleteCacheForATile(string nameOfEvent, string CR)
        {
            IAmazonS3 clientS3;
            try
            {
                clientS3 = new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.EUWest1);
                // Removes the single cached object named after the CR value, e.g. CR "3_5" deletes
                // cache folder key "3_5.json".
                new S3FileInfo(clientS3, bucketNameData, SendResponse.UniqueID + "/"  + nameOfEvent + "/" + Constants.awsCacheDirectory + "/" + CR + ".json").Delete();
                clientS3.Dispose();
                return "done";
            }
            catch (AmazonS3Exception e)
            {
                return e.Message;
            }
        }
    }
}
