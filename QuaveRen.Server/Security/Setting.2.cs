/*
 * Describes one named setting with its value, display name, description, password flag and type.
 * The constructor stores all six as given without checks, and the private setters keep them fixed
 * afterwards.
 */
using System;

namespace QuaveRen.Server.Security
{
    public sealed class Setting
    {
        public Setting(string name, string value, string displayName, string description, bool isPassword, Type type)
        {
            Name = name;
            Value = value;
            DisplayName = displayName;
            Description = description;
            IsPassword = isPassword;
            Type = type;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public bool IsPassword { get; private set; }

        public Type Type { get; private set; }
    }
}
