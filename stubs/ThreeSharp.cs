// Stand-in for Affirma.ThreeSharp, the Amazon S3 client, which can't be had here: each bucket is a local
// folder (a bucket name that is not a rooted path is taken from the application's folder) and each object
// a file under it at its key. nginx serves the bucket's folder under the setting uploadedImageWebPrefix.
using System;
using System.IO;

namespace Affirma.ThreeSharp
{
    public class ThreeSharpException : Exception
    {
        public ThreeSharpException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Affirma.ThreeSharp.Wrapper
{
    public class ThreeSharpWrapper
    {
        public ThreeSharpWrapper(string accessKeyID, string secretAccessKey)
        {
        }

        public void AddFileObject(string bucketName, string key, string localFile)
        {
            try
            {
                string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, bucketName, key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(localFile, target, true);
            }
            catch (IOException ex)
            {
                throw new ThreeSharpException("Could not store " + key + " in " + bucketName, ex);
            }
        }
    }
}
