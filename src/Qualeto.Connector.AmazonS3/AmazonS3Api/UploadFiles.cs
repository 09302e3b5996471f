using Amazon.S3;
using Amazon.S3.Model;

namespace Qualeto.Connector.AmazonS3.AmazonS3Api
{
    public static class UploadFiles
    {
        /// <summary>
        /// Puts the file under the key, replacing an object that is there.
        /// </summary>
        public static void Upload(IAmazonS3 client, string bucketName, string keyName, string filePath)
        {
            // Blocks until the put completes. GetResult rethrows the request's own exception
            // rather than an AggregateException.
            client.PutObjectAsync(new PutObjectRequest { BucketName = bucketName, Key = keyName, FilePath = filePath })
                .GetAwaiter().GetResult();
        }
    }
}
