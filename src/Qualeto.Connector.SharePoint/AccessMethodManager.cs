/*
 * Chooses how to authenticate to SharePoint and builds a matching SharepointSdkAccessMethod:
 * settings' own user name and password when no connection is set, an OAuth2 access token for
 * SharePoint Online with OAuth2 enabled, or else the connection's stored credential. Connection
 * values are read through connectionServices using the settings' ConnectionId.
 */
using System;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.SharePointApi;

namespace Qualeto.Connector.SharePoint
{
    public class AccessMethodManager
    {
        public static ISharepointAccessMethod CreateAccessMethod(SharePointSettingsBase settings, string parsedUrl, IConnectionServices connectionServices)
        {
            // This check sits outside the try, so the ArgumentNullException reaches the caller
            // unwrapped.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            try
            {
                // An empty Connection never touches connectionServices and always uses an empty
                // domain with the online flag false.
                if (string.IsNullOrEmpty(settings.Connection)) // No connection globally
                {
                    return new SharepointSdkAccessMethod(settings.UserName, settings.Password, string.Empty, parsedUrl, false);
                }
            
                var oauth2Enabled = connectionServices.GetOAuth2Enabled(settings.ConnectionId, SharePointConnections.OAuth2Id);
                // An unset SpOnline value counts as false.
                var spOnline = connectionServices.GetBoolean(settings.ConnectionId, SharePointConnections.SpOnlineId) ?? false;

                // Both must hold; OAuth2 enabled on a non-online connection falls through to
                // credentials.
                if (spOnline && oauth2Enabled)
                {
                    var accessToken = connectionServices.GetOAuth2AccessToken(settings.ConnectionId, SharePointConnections.OAuth2Id, true);
                    return new SharepointSdkAccessMethod(accessToken, parsedUrl);
                }

                var credential = connectionServices.GetCredential(settings.ConnectionId, SharePointConnections.CredentialsId);
                if (credential == null)
                {
                    // This exception is caught below and rewrapped like any other.
                    throw new ConnectorException(Resources.CREDENTIALS_NOT_FOUND);
                }

                return new SharepointSdkAccessMethod(credential.UserName, credential.Password, credential.Domain, parsedUrl, spOnline);
            }
            catch (Exception exception)
            {
                // For message "A" with inner message "B", the text is the resource prefix followed
                // by "A. B".
                throw new ConnectorException($"{Resources.SHAREPOINT_CONFIGURATION_FAILED}{exception.Message}" +
                                             (exception.InnerException == null ? "" : ". " + exception.InnerException.Message));                
            }
        }
    }
}
