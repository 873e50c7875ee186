/*
 * Uploads one log to the user-asset bucket. It builds a temporary file whose first line is the
 * url, uploads it under a key, and deletes the file afterwards.
 */
using System;
using System.IO;
using Affirma.ThreeSharp.Wrapper;
using VellevanX.Core.Helpers;

namespace VellevanX.Core.Utility
{
    public class SaveLogs
    {
        /// <summary>Stores the log in the users' assets bucket under logs/installation/project/account-time.txt.</summary>
        public void SaveLogToS3(string log, long projectID, string accountID, Guid installationID, string url, bool success)
        {
            S3Bucket bucket = new S3Bucket();
            bucket.GetS3Bucket(bucket.bucketUserAsset, ref bucket);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, url + Environment.NewLine + log);
            try
            {
                // Example: projectID 7, account "a1", success false gives logs/{installation as 32
                // hex digits, no hyphens}/7/a1-{17-digit local time to milliseconds}-failed.txt.
                new ThreeSharpWrapper(bucket.accessKeyID, bucket.secretAccessKey).AddFileObject(bucket.bucketName,
                    string.Format("logs/{0:N}/{1}/{2}-{3:yyyyMMddHHmmssfff}{4}.txt", installationID, projectID, accountID, DateTime.Now, success ? "" : "-failed"), file);
            }
            finally
            {
                // Runs in finally, so the temporary file is removed even when the upload throws.
                File.Delete(file);
            }
        }
    }
}
