/*
 * Uploads local files to S3 as public-read JPEG objects and reads a release index page to check
 * for a newer version. UploadFile routes to UploadFileWithBucket with the default data bucket. The
 * upload first waits for the file to become readable, then sends one PutObject. It turns every
 * exception into a (false, message) pair instead of throwing. GetVersionFromIndexFile packs three
 * outcomes into one string: the page HTML when a newer version is listed, an empty string when the
 * current one is found, or text starting with "ERROR=".
 */
using Amazon;
using Amazon.S3;
using Amazon.Runtime;
using Amazon.S3.Model;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MosaicManagerServer
{
    public class AmazonS3Uploader
    {
        public const string bucketName = "example-app-data";
        public const string bucketForConfig = "example-app-remote";

        public string KeyName { get; set; }
        public string FilePath { get; set; }

        public static (bool, String) UploadFileWithBucket(string bucket, string keyName, String filePath)
        {
            // Polls FolderWatcher.IsFileReady up to 1000 times with 10 ms sleeps, about 10
            // seconds. The upload is attempted afterwards whether or not the file became ready.
            for (int i = 0; !FolderWatcher.IsFileReady(filePath) && i < 1000; i++) System.Threading.Thread.Sleep(10);
            try
            {
                IAmazonS3 client;
                client = new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.EUWest1);
                var putRequest = new PutObjectRequest
                {
                    BucketName = bucket,
                    Key = keyName,
                    FilePath = filePath,
                    ContentType = "image/jpeg",
                    CannedACL = S3CannedACL.PublicRead
                };

                client.PutObject(putRequest);
                client.Dispose();
                return (true, "");
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                string errorMessage = string.Empty;
                // The two credential error codes get a fixed hint; any other S3 error code keeps
                // the service's own message.
                if (amazonS3Exception.ErrorCode != null &&
                    (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId")
                    ||
                    amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
                {
                    errorMessage = "Check the provided AWS Credentials.";
                }
                else
                {
                    errorMessage = "AmazonS3Exception=" + amazonS3Exception.Message;
                }
                return (false, errorMessage);
            }
            catch (AmazonServiceException amazonServiceException)
            {
                return (false, "AmazonServiceException=" + amazonServiceException.Message);
            }
            catch (Exception ex)
            {
                return (false, "Exception = " + ex.Message);
            }
        }

        public static (bool, String) UploadFile(string keyName, String filePath)
        {
            return UploadFileWithBucket(bucketName, keyName, filePath);
        }

        public static async Task<string> GetVersionFromIndexFile(string currentVersion)
        {
            string html = string.Empty;
            try
            {
                IAmazonS3 client;
                // Uses the US East 1 region, unlike the EU West 1 region used for the data bucket.
                client = new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.USEast1);
                var request = new GetObjectRequest
                {
                    BucketName = "example-app-releases",
                    Key = "Automatic_Updates_UWP_mosaicEventManager/index.html"
                };
                string res = string.Empty;
                using (GetObjectResponse response = await client.GetObjectAsync(request))
                using (Stream responseStream = response.ResponseStream)
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    // Title and content type are read only for console logging and do not affect
                    // the result.
                    string title = response.Metadata["x-amz-meta-title"];
                    string contentType = response.Headers["Content-Type"];
                    Console.WriteLine("Object metadata, Title: {0}", title);
                    Console.WriteLine("Content type: {0}", contentType);
                    html = reader.ReadToEnd();
                    // The check is a plain substring test: with currentVersion "2.1" the HTML
                    // counts as current whenever "2.1" appears anywhere in it, and then an empty
                    // string is returned.
                    if (!html.Contains(currentVersion))
                    {
                        res = html;
                    }
                }
                client.Dispose();
                return res;
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                string errorMessage = string.Empty;
                if (amazonS3Exception.ErrorCode != null &&
                    (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId")
                    ||
                    amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
                {
                    // The "ERROR=" prefix lets callers separate failures from the HTML or
                    // empty-string results.
                    errorMessage = "ERROR=Check the provided AWS Credentials.";
                }
                else
                {
                    errorMessage = "ERROR=AmazonS3Exception=" + amazonS3Exception.Message;
                }
                return errorMessage;
            }
            catch (AmazonServiceException amazonServiceException)
            {
                return "ERROR=AmazonServiceException=" + amazonServiceException.Message;
            }
            catch (Exception ex)
            {
                return "ERROR=Exception = " + ex.Message;
            }
        }
    }
}
