/*
 * Turns a subclass's named descriptors into property descriptions for one instance of T. Each read
 * of Properties reads Descriptions once and walks its entries. An entry with no accessor provider
 * of its own is bound by reflection to the public property of T whose name is the entry key. The
 * descriptor's editor, parser, texts, read-only flag, verificator and value filter are copied onto
 * each description.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal abstract class PropertyProvider<T> : IPropertyProvider
    {
        /// <summary>
        /// The instance whose properties are described; subclasses also read it to build
        /// id-dependent entries and to verify values.
        /// </summary>
        protected readonly T _instance;

        protected PropertyProvider(T instance)
        {
            _instance = instance;
        }

        protected abstract Dictionary<string, Descriptor> Descriptions { get; }

        #region Implementation of IPropertyProvider

        public IEnumerable<IPropertyDescription> Properties
        {
            get
            {
                var result = new List<IPropertyDescription>();
                Type type = typeof (T);
                // A new list is built on each read, so a subclass that rebuilds Descriptions each
                // time, with per-instance entries, is picked up on every read.
                foreach (var item in Descriptions)
                {
                    Descriptor descriptor = item.Value;

                    PropertyAccessorProvider accessorProvider = descriptor.AccessorProvider;

                    if (accessorProvider == null)
                    {
                        // The key must be the exact name of a public property of T; when none
                        // matches, InvalidOperationException is thrown and no list is returned.
                        PropertyInfo propertyInfo = type.GetProperty(item.Key);
                        if (propertyInfo == null)
                        {
                            throw new InvalidOperationException("Expected property was not found.");
                        }
                        accessorProvider = new DefaultPropertyAccessorProvider(propertyInfo);
                    }

                    // When a descriptor has no Name, the key itself is used as the label.
                    result.Add(new PropertyDescription(accessorProvider, _instance)
                                   {
                                       CustomEditor = descriptor.CustomEditor,
                                       CustomParser = item.Value.CustomParser,
                                       Description = descriptor.Description,
                                       Name = descriptor.Name ?? item.Key,
                                       Readonly = descriptor.Readonly,
                                       Verificator = descriptor.Verificator,
                                       AvailableValuesFilter = descriptor.ValuesFilter
                                   });
                }

                return result;
            }
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Plain settings record for one property; every field is optional, and an
        /// AccessorProvider, when set, replaces the reflection lookup by key.
        /// </summary>
        protected class Descriptor
        {
            public ICustomEditor CustomEditor;
            public ICustomParser CustomParser;
            public string Description;
            public string Name;
            public bool Readonly;
            public Action<PropertyDescription, object> Verificator;
            public PropertyAccessorProvider AccessorProvider;
            public Predicate<string> ValuesFilter;
        }

        #endregion
    }
}
