using System;
using System.IO;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Helpers
{
    public enum FileTypes { PNG, JPG }

    public static class FilesHelper
    {
        private static string Name(string fileName, FileTypes type)
        {
            return Path.GetFileNameWithoutExtension(fileName) + (type == FileTypes.PNG ? ".png" : ".jpg");
        }

        /// <summary>The key of a user's file in the bucket: prefix/installation/user/name.ext</summary>
        public static string GetS3Path(string prefix, string fileName, FileTypes type, Guid installationID, string userID)
        {
            return string.Join("/", prefix.TrimEnd('/'), installationID.ToString("N"), userID ?? "anonymous", Name(fileName, type));
        }

        /// <summary>Where a user's file is kept for a while under the cache directory.</summary>
        public static void GetFilePath(string cacheDirectory, string fileName, FileTypes type, Guid installationID, string userID, out string folder, out string path)
        {
            folder = Path.Combine(cacheDirectory, installationID.ToString("N"), userID ?? "anonymous");
            path = Path.Combine(folder, Name(fileName, type));
        }
    }

    /// <summary>The bucket for users' assets and the keys to it, from the settings.</summary>
    public class S3Bucket
    {
        public string bucketUserAsset = "S3Bucket";
        public string bucketName;
        public string accessKeyID;
        public string secretAccessKey;

        public void GetS3Bucket(string setting, ref S3Bucket bucket)
        {
            bucket.bucketName = Pilot.Access[setting];
            bucket.accessKeyID = Pilot.Access["S3AccessKeyID"];
            bucket.secretAccessKey = Pilot.Access["S3SecretAccessKey"];
        }
    }

    /// <summary>The bucket that a page or handler works with.</summary>
    public class S3Helper
    {
        private readonly string _bucketName;
        private readonly bool _useSsl;

        public S3Helper(string bucketName, bool useSsl)
        {
            _bucketName = bucketName;
            _useSsl = useSsl;
        }
    }
}
