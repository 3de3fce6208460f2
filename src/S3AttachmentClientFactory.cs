/*
 * Builds the S3 client. A non-empty service URL targets that endpoint with the chosen path style.
 * Otherwise the client uses the AWS region endpoint, falling back to us-east-1 when the region is
 * empty.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace Talrenia.Attachments.Storage.S3;

public static class S3AttachmentClientFactory
{
    public static IAmazonS3 Build(string serviceUrl, string region, bool forcePathStyle, string accessKey, string secretKey)
    {
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            var config = new AmazonS3Config
            {
                ServiceURL = serviceUrl,
                ForcePathStyle = forcePathStyle,
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
            };
            // An empty access key builds the client without explicit keys, so the SDK's own
            // credential lookup applies and secretKey is not used.
            return string.IsNullOrEmpty(accessKey)
                ? new AmazonS3Client(config)
                : new AmazonS3Client(accessKey, secretKey, config);
        }

        // This branch uses neither the credentials nor forcePathStyle.
        return new AmazonS3Client(new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrEmpty(region) ? "us-east-1" : region) });
    }
}
