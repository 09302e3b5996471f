// Stand-in for the Qualeto host's plug-in API: the connection property definitions (plain data holders).
using System;

namespace Qualeto.Types.Connections
{
    public enum PropertyScope
    {
        MainConnection,
        System
    }

    public enum PropertyButtons
    {
        None,
        CopyFromDesignTime
    }

    public interface IPropertyDefinition
    {
        Guid Id { get; }
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        PropertyScope Scope { get; }
        bool IsRequired { get; }
    }

    public abstract class PropertyDefinition : IPropertyDefinition
    {
        protected PropertyDefinition(Guid id, string name, string displayName, string description, PropertyScope scope, bool isRequired)
        {
            Id = id;
            Name = name;
            DisplayName = displayName;
            Description = description;
            Scope = scope;
            IsRequired = isRequired;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public PropertyScope Scope { get; }
        public bool IsRequired { get; }
    }

    public class StringPropertyDefinition : PropertyDefinition
    {
        public StringPropertyDefinition(Guid id, string name, string displayName, string description,
            PropertyScope scope = PropertyScope.MainConnection, bool isRequired = false, int maxLength = int.MaxValue,
            string defaultValue = null, string regex = null, PropertyButtons buttons = PropertyButtons.None)
            : base(id, name, displayName, description, scope, isRequired)
        {
            MaxLength = maxLength;
            DefaultValue = defaultValue;
            Regex = regex;
            Buttons = buttons;
        }

        public int MaxLength { get; }
        public string DefaultValue { get; }
        public string Regex { get; }
        public PropertyButtons Buttons { get; }
    }

    public class BooleanPropertyDefinition : PropertyDefinition
    {
        public BooleanPropertyDefinition(Guid id, string name, string displayName, string description,
            bool isRequired = false, bool defaultValue = false, PropertyScope scope = PropertyScope.MainConnection)
            : base(id, name, displayName, description, scope, isRequired)
        {
            DefaultValue = defaultValue;
        }

        public bool DefaultValue { get; }
    }

    public class OAuth2PropertyDefinition : PropertyDefinition
    {
        public OAuth2PropertyDefinition(Guid id, string name, string displayName, string description)
            : base(id, name, displayName, description, PropertyScope.MainConnection, false)
        {
        }
    }

    public class CredentialPropertyDefinition : PropertyDefinition
    {
        public CredentialPropertyDefinition(Guid id, string name, string displayName, string description,
            bool isRequired = false, PropertyScope scope = PropertyScope.MainConnection)
            : base(id, name, displayName, description, scope, isRequired)
        {
        }
    }
}
