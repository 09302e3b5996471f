/*
 * Resolves the S3 credentials and endpoint, then opens a client with them and proves they work by
 * listing the buckets. GetClientParameters returns the values stored in the settings, or those of
 * the named connection when a connection id is set. AuthenticateAsync takes that triple and
 * returns the client with the bucket names, and from then on the caller owns the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;

namespace Qualeto.Connector.AmazonS3.AmazonS3Api
{
    public static class Login
    {
        /// <summary>
        /// The keys and endpoint of the connection the settings name, else those kept in the settings.
        /// </summary>
        public static (string accessKey, string secretKey, string regionalEndPoint) GetClientParameters(
            AmazonS3ConnectorSettings settings, IConnectionServices connectionServices)
        {
            // A blank or whitespace id means the values stored in the settings are returned as
            // they are, even if some are null.
            if (string.IsNullOrWhiteSpace(settings.ConnectionId))
                return (settings.AccessKey, settings.SecretKey, settings.RegionalEndPoint);

            var accessKey = connectionServices.GetString(settings.ConnectionId, "AccessKey");
            var secretKey = connectionServices.GetString(settings.ConnectionId, "SecretKey");
            var regionalEndPoint = connectionServices.GetString(settings.ConnectionId, "RegionalEndPoint");
            // All three values must exist for the named connection. If one is missing the lookup
            // fails; it does not fall back to the stored settings.
            if (accessKey == null || secretKey == null || regionalEndPoint == null)
                throw new ConnectorException(Resources.CREDENTIALS_NOT_FOUND);
            return (accessKey, secretKey, regionalEndPoint);
        }

        /// <summary>
        /// Builds a client for a region's system name (eu-west-1) or an endpoint URL, and lists the buckets.
        /// </summary>
        public static async Task<(AmazonS3Client, IEnumerable<string>)> AuthenticateAsync(string accessKey, string secretKey,
            string regionalEndPoint, CancellationToken cancellationToken)
        {
            var config = Uri.TryCreate(regionalEndPoint, UriKind.Absolute, out var url) && url.Scheme.StartsWith("http")
                ? new AmazonS3Config { ServiceURL = regionalEndPoint, ForcePathStyle = true }
                : new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(regionalEndPoint) };
            var client = new AmazonS3Client(accessKey, secretKey, config);
            try
            {
                // Listing the buckets is the credential check, so a wrong key or endpoint throws
                // here.
                var response = await client.ListBucketsAsync(cancellationToken).ConfigureAwait(false);
                return (client, response.Buckets.Select(b => b.BucketName).ToList());
            }
            catch
            {
                // The client is disposed only on failure; on success it is returned and the caller
                // must dispose it.
                client.Dispose();
                throw;
            }
        }
    }
}
