/*
 * Presents the roles and permissions of one or more resources as rows of an editable collection
 * grid, with one row per role. Reading Items loads KeyValuePair<string, Permissions> pairs from
 * PermissionsDataSource. DescribeItem turns each pair's Permissions flags into the integer value
 * of a private per-subject enum, and EnumFieldTemplate shows that value as a drop-down or a label.
 * ExtractItem turns the edited fields back into a pair, and assigning Items through the interface
 * writes the whole set to every resource id. The subject given to the constructor picks the
 * permission column, the enum, the label overload and the document type passed to the data source.
 */
namespace QuaveRen.Server.Management.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Security;
    using QuaveRen.Server.Management.Resources;

    internal class PermissionsProvider : IEditableCollectionProvider, IEditableCollectionDescriptor
    {
        private const string FieldRole = "Role";
        private const string FieldModelPermissions = "ModelPermissions";
        private const string FieldReportPermissions = "ReportPermissions";
        private const string FieldSharedPolicyTemplatePermissions = "SharedPolicyTemplatePermissions";
        /// <summary>
        /// Holds at least one id. With more than one, Items uses the multi-id select and GetLabel
        /// exposes the NoChange choice.
        /// </summary>
        private readonly string[] _resourceIds;
        private readonly PermissionSubject _subject;

        public PermissionsProvider(string[] resourceIds, PermissionSubject subject)
        {
            // An empty array is rejected the same way as null, with ArgumentNullException.
            if (resourceIds == null || resourceIds.Length == 0)
                throw new ArgumentNullException("resourceIds");
            _resourceIds = resourceIds;
            _subject = subject;
        }

        public IList<object> Items
        {
            get
            {
                // A single id uses the per-subject select. Several ids go to the multi-id
                // overload, which accepts only PermissionSubject.Report and throws
                // ArgumentOutOfRangeException for any other subject.
                return _resourceIds.Length == 1
                    ? PermissionsSelect(_subject, _resourceIds[0]).Cast<object>().ToList()
                    : PermissionsSelect(_subject, _resourceIds).Cast<object>().ToList();
            }
        }

        /// <summary>
        /// Reachable only through the IEditableCollectionProvider interface. The same incoming list
        /// is written to every id in turn, so all selected resources end up with identical role
        /// permissions.
        /// </summary>
        IList<object> IEditableCollectionProvider.Items
        {
            set
            {
                foreach (var id in _resourceIds)
                {
                    // Cast is deferred, so each update enumerates value again. An element that is
                    // not a KeyValuePair<string, Permissions> throws InvalidCastException during
                    // that update.
                    PermissionsUpdate(_subject, id, value.Cast<KeyValuePair<string, Permissions>>());
                }
            }
        }

        #region IEditableCollectionDescriptor members...

        public string Name
        {
            get { return "Permissions"; }
        }

        public bool Reordable
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool SupportSelection
        {
            get { return false; }
        }

        /// <summary>
        /// The class describes its own rows, so the descriptor is the provider itself.
        /// </summary>
        public ICollectionDescriptor Descriptor
        {
            get { return this; }
        }

        /// <summary>
        /// Any access throws, so rows cannot be added or removed through an updater. Changed values
        /// return only through the Items setter.
        /// </summary>
        public ICollectionUpdater Updater
        {
            get { throw new NotSupportedException("Collection editing is not supported."); }
        }

        /// <summary>
        /// Produces two columns: a filterable, read-only Role text column, and one editable integer
        /// column named after the subject. For example, the Report subject yields Role and
        /// ReportPermissions, and the latter is rendered by
        /// EnumFieldTemplate&lt;ReportPermission&gt;.
        /// </summary>
        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
        {
            var fields = new List<ColumnDescription>
                    {
                        new ColumnDescription
                            {
                                IsEditable = false,
                                ShowFilter = true,
                                Name = FieldRole,
                                Label = SR.Permissions_RoleColumn,
                                Type = typeof(string)
                            }
                    };

            // Passing GetLabel as Func<T, string> selects the GetLabel overload whose parameter
            // type matches T.
            switch (_subject)
            {
                case PermissionSubject.Model:
                    fields.Add(new ColumnDescription
                        {
                            IsEditable = true,
                            Name = FieldModelPermissions,
                            Label = SR.Permissions_PermissionsColumn,
                            Type = typeof(int),
                            Template = new EnumFieldTemplate<ModelPermission>(GetLabel)
                        });
                    break;
                case PermissionSubject.Report:
                    fields.Add(new ColumnDescription
                        {
                            IsEditable = true,
                            Name = FieldReportPermissions,
                            Label = SR.Permissions_PermissionsColumn,
                            Type = typeof(int),
                            Template = new EnumFieldTemplate<ReportPermission>(GetLabel)
                        });
                    break;
                case PermissionSubject.SharedPolicyTemplate:
                    fields.Add(new ColumnDescription
                        {
                            IsEditable = true,
                            Name = FieldSharedPolicyTemplatePermissions,
                            Label = SR.Permissions_PermissionsColumn,
                            Type = typeof(int),
                            Template = new EnumFieldTemplate<SharedPolicyTemplatePermissions>(GetLabel)
                        });
                    break;
                default:
                    throw new NotSupportedException("subject");
            }

            return fields;
        }

        public CollectionItemDescription DescribeItem(object item)
        {
            // Unboxing throws InvalidCastException unless the item is exactly a
            // KeyValuePair<string, Permissions>.
            var policy = (KeyValuePair<string, Permissions>)item;
            var permissions = policy.Value;
            var fields = new List<FieldDescription>
                    {
                        new FieldDescription {Name = FieldRole, Value = policy.Key}
                    };

            switch (_subject)
            {
                case PermissionSubject.Report:
                    var modelPermissions = ReportPermission.None;
                    // Only exact flag combinations are mapped. For example, Read|Modify becomes
                    // ReadModify, which is stored as 2. Any other combination, such as
                    // Read|Delete, stays ReportPermission.None (0).
                    switch (permissions)
                    {
                        case Permissions.Read: modelPermissions = ReportPermission.Read; break;
                        case Permissions.Read | Permissions.Modify: modelPermissions = ReportPermission.ReadModify; break;
                        case Permissions.Read | Permissions.Modify | Permissions.Delete: modelPermissions = ReportPermission.Full; break;
                        case Permissions.NoChange: modelPermissions = ReportPermission.NoChange; break;
                    }
                    fields.Add(new FieldDescription {Name = FieldReportPermissions, Value = (int) modelPermissions});
                    break;
                case PermissionSubject.Model:
                    var reportPermissions = ModelPermission.None;
                    // Read|Modify and Read|Modify|Delete both collapse to CreateReport. Extracting
                    // CreateReport gives Read|Modify, so a stored full set comes back without
                    // Delete after a round trip.
                    switch (permissions)
                    {
                        case Permissions.Read: reportPermissions = ModelPermission.Read; break;
                        case Permissions.Read | Permissions.Modify:
                        case Permissions.Read | Permissions.Modify | Permissions.Delete:
                            reportPermissions = ModelPermission.CreateReport; break;
                    }
                    fields.Add(new FieldDescription {Name = FieldModelPermissions, Value = (int) reportPermissions});
                    break;
                case PermissionSubject.SharedPolicyTemplate:
                    // Only the full Read|Modify|Delete set shows as Full (1). Every other value,
                    // including Read alone, shows as None (0).
                    var sharedPolicyTemplatePermissions = (SharedPolicyTemplatePermissions) (permissions == (Permissions.Read | Permissions.Modify | Permissions.Delete) ? 1 : 0);
                    fields.Add(new FieldDescription {Name = FieldSharedPolicyTemplatePermissions, Value = (int) sharedPolicyTemplatePermissions});
                    break;
                default:
                    throw new NotSupportedException("subject");
            }

            return new CollectionItemDescription(fields);
        }

        /// <summary>
        /// Fields are matched by name, so their order does not matter. The role defaults to an
        /// empty string and the permissions to None when their fields are absent. If several
        /// permission fields are present, the last one read wins. Enum values with no case, such as
        /// ModelPermission.None, leave permissions at None.
        /// </summary>
        public object ExtractItem(CollectionItemDescription description)
        {
            var role = string.Empty;
            var permissions = Permissions.None;

            foreach (var field in description)
            {
                switch (field.Name)
                {
                    case FieldRole:
                        role = (string) field.Value;
                        break;

                    case FieldModelPermissions:
                        // The field value may be an enum member name or a number. For example,
                        // "CreateReport" or 2 both give Read|Modify.
                        switch (ToEnumValue<ModelPermission>(field.Value))
                        {
                            case ModelPermission.Read: permissions = Permissions.Read; break;
                            case ModelPermission.CreateReport: permissions = Permissions.Read | Permissions.Modify; break;
                        }
                        break;

                    case FieldReportPermissions:
                        switch (ToEnumValue<ReportPermission>(field.Value))
                        {
                            case ReportPermission.Read: permissions = Permissions.Read; break;
                            case ReportPermission.ReadModify: permissions = Permissions.Read | Permissions.Modify; break;
                            case ReportPermission.Full: permissions = Permissions.Read | Permissions.Modify | Permissions.Delete; break;
                            // NoChange maps back to Permissions.NoChange, matching the reverse
                            // mapping in DescribeItem.
                            case ReportPermission.NoChange: permissions = Permissions.NoChange; break;
                        }
                        break;

                    case FieldSharedPolicyTemplatePermissions:
                        var sharedSharedPolicyTemplatePermissions = ToEnumValue<SharedPolicyTemplatePermissions>(field.Value);
                        permissions = sharedSharedPolicyTemplatePermissions != SharedPolicyTemplatePermissions.None
                                          ? (Permissions.Read | Permissions.Modify | Permissions.Delete)
                                          : Permissions.None;
                        break;
                }
            }

            return new KeyValuePair<string, Permissions>(role, permissions);
        }

        /// <summary>
        /// A string is parsed with Enum.Parse, and an unknown name throws ArgumentException. Any
        /// other value goes through Enum.ToObject, which requires an integral value.
        /// </summary>
        private static T ToEnumValue<T>(object value)
        {
            var s = value as string;
            return (s != null) ? (T)Enum.Parse(typeof(T), s) : (T)Enum.ToObject(typeof(T), value);
        }

        /// <summary>
        /// These values are stored as integers in the grid fields, and Enum.GetValues offers them
        /// in the drop-down in ascending numeric order. Renumbering them changes how existing field
        /// values are read.
        /// </summary>
        private enum ModelPermission
        {
            None = 0,
            Read = 1,
            CreateReport = 2,
        }

        private enum ReportPermission
        {
            None = 0,
            Read = 1,
            ReadModify = 2,
            Full = 3,
            NoChange = 4,
        }

        private enum SharedPolicyTemplatePermissions
        {
            None = 0,
            Full = 1,
        }
        #endregion

        #region IEditableFieldTemplate

        /// <summary>
        /// Renders an integer field as an enum T. It shows a drop-down of every T with a non-empty
        /// label when the field is writable and a state setter is supplied, and an HTML-encoded
        /// read-only label otherwise.
        /// </summary>
        private sealed class EnumFieldTemplate<T> : IEditableFieldTemplate where T : struct
        {
            private readonly Func<T, string> _getLabel;
            private readonly ScriptWriter _scriptWriter = new ScriptWriter();

            public EnumFieldTemplate(Func<T, string> getLabel)
            {
                if (getLabel == null)
                    throw new ArgumentNullException("getLabel");
                _getLabel = getLabel;
            }

            public void InstantiateIn(Control container, FieldDescription field)
            {
                // With no state setter the field always renders as a read-only label.
                this.InstantiateIn(container, field, null);
            }

            public void InstantiateIn(Control container, FieldDescription field, ValueExpression stateSetter)
            {
                // field.Value must be an integral value of T, such as the int placed there by
                // DescribeItem.
                var typedValue = (T)Enum.ToObject(typeof(T), field.Value);
                var label = InputOutputProcessor.HtmlEncode(_getLabel(typedValue));

                if (!field.IsReadOnly && stateSetter != null)
                {
                    var list = new DropDownList { Enabled = !field.IsReadOnly, Text = label };
                    foreach (T value in Enum.GetValues(typeof(T)))
                    {
                        var valueLabel = _getLabel(value);
                        // Members whose label is null or empty are left out. This is how
                        // ReportPermission.NoChange is hidden when only one resource is being
                        // edited.
                        if (!string.IsNullOrEmpty(valueLabel))
                            list.Items.Add(new ListItem(valueLabel, value.ToString())
                            {
                                Selected = Equals(value, typedValue)
                            });
                    }
                    // The setter becomes the client expression for the selected option's value,
                    // which is the member name given to each ListItem.
                    stateSetter.Value = new Const { Value = "$(this).val()" };
                    // The setter must be assigned before Write, because the onchange script is
                    // generated from it.
                    list.Attributes.Add("onchange", _scriptWriter.Write(stateSetter));
                    container.Controls.Add(list);
                }
                else
                    container.Controls.Add(new Label { Text = label });
            }
        }

        /// <summary>
        /// An instance method because the NoChange label depends on how many resource ids are being
        /// edited. The null returned for a single id removes that option from the drop-down.
        /// </summary>
        private string GetLabel(ReportPermission value)
        {
            switch (value)
            {
                case ReportPermission.None: return SR.Permission_None;
                case ReportPermission.Read: return SR.Permission_Read;
                case ReportPermission.ReadModify: return SR.ReportPermission_ReadModify;
                case ReportPermission.Full: return SR.ReportPermission_Full;
                case ReportPermission.NoChange: return (_resourceIds.Length > 1) ? SR.ReportPermission_NoChange : null;
                // A value outside the declared members, such as a cast integer 9, throws instead
                // of producing an empty label.
                default: throw new ArgumentOutOfRangeException("value");
            }
        }

        private static string GetLabel(SharedPolicyTemplatePermissions value)
        {
            switch (value)
            {
                case SharedPolicyTemplatePermissions.None: return SR.Permission_None;
                case SharedPolicyTemplatePermissions.Full: return SR.SharedPolicyTemplatePermission_Full;
                default: throw new ArgumentOutOfRangeException("value");
            }
        }

        private static string GetLabel(ModelPermission value)
        {
            switch (value)
            {
                case ModelPermission.None: return SR.Permission_None;
                case ModelPermission.Read: return SR.Permission_Read;
                case ModelPermission.CreateReport: return SR.ModelPermission_CreateReport;
                default: throw new ArgumentOutOfRangeException("value");
            }
        }
        #endregion

        #region Data Access

        /// <summary>
        /// Maps the subject to the document type parameter used by the data source. A subject
        /// outside the three cases throws ArgumentOutOfRangeException.
        /// </summary>
        private static void PermissionsUpdate(PermissionSubject subject, string id, IEnumerable<KeyValuePair<string, Permissions>> permissions)
        {
            switch (subject)
            {
                case PermissionSubject.Report:
                    PermissionsDataSource.Update<Report>(id, permissions);
                    break;
                case PermissionSubject.Model:
                    PermissionsDataSource.Update<Model>(id, permissions);
                    break;
                case PermissionSubject.SharedPolicyTemplate:
                    PermissionsDataSource.Update<SharedPolicyTemplate>(id, permissions);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("subject");
            }
        }

        /// <summary>
        /// Supports only reports; every other subject throws, so multi-resource editing works only
        /// for the Report subject.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Permissions>> PermissionsSelect(PermissionSubject subject, string[] ids)
        {
            if (subject == PermissionSubject.Report)
                return PermissionsDataSource.SelectAll<Report>(ids);
            throw new ArgumentOutOfRangeException("subject");
        }

        private static IEnumerable<KeyValuePair<string, Permissions>> PermissionsSelect(PermissionSubject subject, string id)
        {
            switch (subject)
            {
                case PermissionSubject.Report:
                    return PermissionsDataSource.Select<Report>(id);
                case PermissionSubject.Model:
                    return PermissionsDataSource.Select<Model>(id);
                case PermissionSubject.SharedPolicyTemplate:
                    return PermissionsDataSource.Select<SharedPolicyTemplate>(id);
                default:
                    throw new ArgumentOutOfRangeException("subject");
            }
        }
        #endregion
    }
}
