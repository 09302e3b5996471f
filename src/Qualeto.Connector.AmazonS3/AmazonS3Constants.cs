/*
 * Shared constants: the caption for this connector's message boxes, the GUID published as the
 * connector's export metadata, and three passphrase strings.
 */
namespace Qualeto.Connector.AmazonS3
{
  internal class AmazonS3Constants
  {
    public const string MessageBoxCaption = "Amazon S3";
    public const string GUID = "{777BA6F7-181A-46F4-982A-33E091EF4CBD}";
    public const string AccessKeyPassphrase = "<ACCESS_KEY_PASSPHRASE>";
    public const string SecretKeyPassphrase = "<SECRET_KEY_PASSPHRASE>";
    public const string ConnectionPassphrase = "<CONNECTION_PASSPHRASE>";
  }
}
