/*
 * Exposes the shared-key credential's SAS signing routine as a static call by subclassing the
 * credential, never instantiating it.
 */
namespace Azure.Storage
{
    internal class SasSignatureHelper : StorageSharedKeyCredential
    {
        /// <summary>
        /// Private: the subclass exists only to reach base members.
        /// </summary>
        private SasSignatureHelper(string accountName, string accountKey) : base(accountName, accountKey)
        {
        }

        /// <summary>
        /// Passes both arguments unchanged to the base routine and returns its signature.
        /// </summary>
        internal static string ComputeSasSignature(StorageSharedKeyCredential credential, string message)
        {
            return StorageSharedKeyCredential.ComputeSasSignature(credential, message);
        }
    }
}
