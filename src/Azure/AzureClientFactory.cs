/*
 * Builds an Azure credential from the username, password, tenant, client id and client secret
 * carried on a Command. It hands that credential either to a Blob service client or to a token
 * request for the Azure Resource Manager scope. Both public methods reject a null Command and then
 * call GetTokenCredential, so the choice of credential is made in one place.
 */
using System;
using global::Azure;
using global::Azure.Core;
using global::Azure.Identity;
using global::Azure.Storage.Blobs;
using global::Azure.Storage.Files.Shares;

using GalmeZo.Common;

namespace GalmeZo.Azure
{
    public class AzureClientFactory
    {
        public static BlobServiceClient GetBlobServiceInstance(Command command, Uri serviceUri)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (serviceUri == null) throw new ArgumentNullException(nameof(serviceUri));

            TokenCredential credential = GetTokenCredential(command);
            var client = new BlobServiceClient(serviceUri, credential);

            return client;
        }

        public static string GetManagementToken(Command command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));

            TokenCredential credential = GetTokenCredential(command);
            // Only the token string is returned and its expiry is dropped, so callers should use
            // it right away and not keep it.
            AccessToken result = credential.GetToken(new TokenRequestContext(new[] { "https://management.azure.com/.default" }), default);
            return result.Token;
        }

        private static TokenCredential GetTokenCredential(Command command)
        {
            TokenCredential credential;
            // A username takes precedence. When one is set, a user/password credential is built
            // even if a client secret is also present. Otherwise a client id is required and the
            // client secret is used.
            if (!string.IsNullOrWhiteSpace(command.AzureUsername))
            {
                credential = new UsernamePasswordCredential(command.AzureUsername, command.AzurePassword, command.AzureTenantId, command.AzureClientId);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(command.AzureClientId))
                    throw new Exception("ClientId nor username is set. Authentication is not possible without those informations.");

                credential = new ClientSecretCredential(command.AzureTenantId, command.AzureClientId, command.AzureClientSecret);
            }

            return credential;
        }
    }
}
