using System;

namespace MosaicManagerServer
{
    /// <summary>
    /// Clés Amazon S3, lues dans les variables d'environnement AWS_ACCESS_KEY_ID et AWS_SECRET_ACCESS_KEY.
    /// </summary>
    public static class AWSCredential
    {
        public static string access_key => Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID");
        public static string secret_key => Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY");
    }
}
