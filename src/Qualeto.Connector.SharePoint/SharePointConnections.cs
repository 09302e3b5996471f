/*
 * Abstract base for SharePoint connection classes that describes the settings a connection needs.
 * The constructor rejects null connection services, keeps them for subclasses and registers the
 * instance with them. The property list declares five settings: an online flag, design-time and
 * run-time URLs, OAuth2 and credentials. Their names are published as constants so other code can
 * look up the stored values by the same keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Qualeto.Connector.Connections;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connectors;
using Qualeto.Types;
using Qualeto.Types.Connections;
using JetBrains.Annotations;

namespace Qualeto.Connector.SharePoint
{
    public abstract class SharePointConnections : IQualetoConnections
    {
        /// <summary>
        /// Each of these constants is the name passed to the matching definition below, so renaming
        /// one changes the key under which that setting is stored.
        /// </summary>
        [NotNull] public const string RunTimeUrlId = "RunTimeURL";
        [NotNull] public const string DesignTimeUrlId = "DesignTimeURL";
        [NotNull] public const string SpOnlineId = "SpOnline";
        [NotNull] public const string CredentialsId = "Credentials";
        [NotNull] public const string OAuth2Id = "OAuth2";

        protected SharePointConnections([NotNull] IConnectionServices connectionServices)
        {
            ConnectionServices = connectionServices ?? throw new ArgumentNullException(nameof(connectionServices));
            // Registration happens in the base constructor, so it runs before any subclass
            // constructor body has set up its own state.
            ConnectionServices.RegisterCaller(this);
        }
        
        [NotNull] protected IConnectionServices ConnectionServices { get; }

        /// <summary>
        /// Each read builds a new list of new definitions, while the fixed GUIDs keep every
        /// definition's identity the same across reads. The OAuth2 entry passes no isRequired or
        /// scope, so it takes that type's defaults.
        /// </summary>
        public IReadOnlyCollection<IPropertyDefinition> ConnectionPropertyDefinitions => new ReadOnlyCollection<IPropertyDefinition>(
            new List<IPropertyDefinition>
            {
                new BooleanPropertyDefinition(
                    new Guid("{F9AA116E-27D2-4746-A083-9167941D68B0}"),
                    SpOnlineId,
                    Resources.SHAREPOINT_ONLINE,
                    Resources.SHAREPOINT_ONLINE_DESCRIPTION,
                    isRequired: true, defaultValue: false, scope: PropertyScope.MainConnection),
                new StringPropertyDefinition(
                    new Guid("{59F6EAD4-37E2-4231-8E30-4833F84F319D}"),
                    DesignTimeUrlId,
                    Resources.SHAREPOINT_DESIGNTIME_URL,
                    Resources.DESIGNTIME_URL_DESCRIPTION,
                    isRequired: true,
                    scope: PropertyScope.MainConnection),
                new StringPropertyDefinition(
                    new Guid("{DBBAF6A7-6372-4BE6-9244-365746586273}"),
                    RunTimeUrlId,
                    Resources.SHAREPOINT_RUNTIME_URL,
                    Resources.RUNTIME_URL_DESCRIPTION,
                    isRequired: true,
                    scope: PropertyScope.MainConnection,
                    buttons: PropertyButtons.CopyFromDesignTime),
                new OAuth2PropertyDefinition(
                    new Guid("{DF07AEFC-EFF5-4EC5-8C70-979AD506264D}"),
                    OAuth2Id,
                    Resources.OAUTH,
                    Resources.OAUTH_DESCRIPTION),
                new CredentialPropertyDefinition(
                    new Guid("{277AEB6E-D6AB-4703-B5E6-6254859F7261}"),
                    CredentialsId,
                    Resources.CREDENTIALS,
                    Resources.CREDENTIALS_DESC,
                    isRequired: true,
                    scope: PropertyScope.MainConnection),
            }
        );
    }
}
