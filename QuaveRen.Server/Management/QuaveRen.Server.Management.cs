/*
 * Collects the shared constants and contracts of the management web UI. Scripts and Templates hold
 * resource names for embedded JavaScript and .ascx templates, and AuthCookies names the two portal
 * cookies. The interfaces define the editing plumbing: a collection provider hands out items
 * together with a descriptor that turns them into columns and rows, plus an updater that changes
 * them. A property provider exposes property descriptions, each with an optional custom editor and
 * parser, and a status provider pushes messages to a listener. The remaining enums and factory
 * interfaces cover callback results, deployment outcomes and model generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Web.UI;

/// <summary>
/// Each value is the fixed prefix "QuaveRen.Server.Management.Resources.Scripts." followed by the
/// script's file name. The string must match the resource name exactly, so renaming or moving a
/// script means updating its constant.
/// </summary>
internal static class Scripts
{
public const string AttributeWizard = "QuaveRen.Server.Management.Resources.Scripts.AttributeWizard.js";
public const string AttributeSelector = "QuaveRen.Server.Management.Resources.Scripts.AttributeSelector.js";
public const string AttributeExpressionEditor = "QuaveRen.Server.Management.Resources.Scripts.AttributeExpressionEditor.js";
public const string AttributeList = "QuaveRen.Server.Management.Resources.Scripts.AttributeList.js";
public const string AttributeRefEditor = "QuaveRen.Server.Management.Resources.Scripts.AttributeRefEditor.js";
public const string Callbackable = "QuaveRen.Server.Management.Resources.Scripts.Callbackable.js";
public const string CollectionEditor = "QuaveRen.Server.Management.Resources.Scripts.CollectionEditor.js";
public const string ColumnSelector = "QuaveRen.Server.Management.Resources.Scripts.ColumnSelector.js";
public const string ConnectionBuilderDialog = "QuaveRen.Server.Management.Resources.Scripts.ConnectionBuilderDialog.js";
public const string ConnectionStringDialog = "QuaveRen.Server.Management.Resources.Scripts.ConnectionStringDialog.js";
public const string ConnectionProviders = "QuaveRen.Server.Management.Resources.Scripts.ConnectionProviders.js";
public const string ConfirmationDialog = "QuaveRen.Server.Management.Resources.Scripts.ConfirmationDialog.js";
public const string Core = "QuaveRen.Server.Management.Resources.Scripts.Core.js";
public const string Dialog = "QuaveRen.Server.Management.Resources.Scripts.Dialog.js";
public const string EntityEditor = "QuaveRen.Server.Management.Resources.Scripts.EntityEditor.js";
public const string FieldSelector = "QuaveRen.Server.Management.Resources.Scripts.FieldSelector.js";
public const string IStatusListener = "QuaveRen.Server.Management.Resources.Scripts.IStatusListener.js";
public const string MessagePanel = "QuaveRen.Server.Management.Resources.Scripts.MessagePanel.js";
public const string MessagePanelStatusListener = "QuaveRen.Server.Management.Resources.Scripts.MessagePanelStatusListener.js";
public const string ModelEditor = "QuaveRen.Server.Management.Resources.Scripts.ModelEditor.js";
public const string Pinger = "QuaveRen.Server.Management.Resources.Scripts.Pinger.js";
public const string PropertyEditor = "QuaveRen.Server.Management.Resources.Scripts.PropertyEditor.js";
public const string RoleEditor = "QuaveRen.Server.Management.Resources.Scripts.RoleEditor.js";
public const string SelectRelationDialog = "QuaveRen.Server.Management.Resources.Scripts.SelectRelationDialog.js";
public const string SelectTableDialog = "QuaveRen.Server.Management.Resources.Scripts.SelectTableDialog.js";
public const string StatusBar = "QuaveRen.Server.Management.Resources.Scripts.StatusBar.js";
public const string Toolbar = "QuaveRen.Server.Management.Resources.Scripts.Toolbar.js";
public const string EntityTree = "QuaveRen.Server.Management.Resources.Scripts.EntityTree.js";
public const string SecurityFilterEditor = "QuaveRen.Server.Management.Resources.Scripts.SecurityFilterEditor.js";
public const string RemoveConfirmationDialog = "QuaveRen.Server.Management.Resources.Scripts.RemoveConfirmationDialog.js";
}

/// <summary>
/// Resource names of the embedded .ascx templates, built the same way as Scripts but with the
/// "Resources.Templates." prefix.
/// </summary>
internal static class Templates
{
public const string GenericMaster = "QuaveRen.Server.Management.Resources.Templates.GenericMaster.ascx";
public const string AdminMaster = "QuaveRen.Server.Management.Resources.Templates.AdminMaster.ascx";
/// <summary>
/// The constant is called CustomError but points to Error.ascx, so look for the file by its own
/// name, not the constant's.
/// </summary>
public const string CustomError = "QuaveRen.Server.Management.Resources.Templates.Error.ascx";
public const string AttributeWizard = "QuaveRen.Server.Management.Resources.Templates.AttributeWizard.ascx";
public const string SecurityFilterEditor = "QuaveRen.Server.Management.Resources.Templates.SecurityFilterEditor.ascx";
public const string ConnectionStringEditor = "QuaveRen.Server.Management.Resources.Templates.ConnectionStringEditor.ascx";
}

namespace QuaveRen.Server.Management
{

/// <summary>
/// Separate cookie names let an admin-portal token and a report-portal token sit side by side in
/// one browser without overwriting each other.
/// </summary>
public static class AuthCookies
{
public const string AdminPortal = "AdminSiteAuthToken";
public const string ReportPortal = "AuthToken";
}

/// <summary>
/// The parameterless Create makes data with no parent. The second overload takes an existing parent
/// and the role that leads from it.
/// </summary>
internal interface IHierarchyDataFactory
{
EntityHierarchyData Create();
EntityHierarchyData Create(EntityHierarchyData parent, QuaveRen.DataModel.SemanticModeling.Definition.Role role);
}

}
namespace QuaveRen.Server.Management.Controls
{

/// <summary>
/// DescribeCollection receives the whole provider, so the columns it returns can depend on the
/// provider's flags and items. DescribeItem maps a single item to one row description.
/// </summary>
public interface ICollectionDescriptor
{
IList<ColumnDescription> DescribeCollection(ICollectionProvider provider);
CollectionItemDescription DescribeItem(object item);
}

/// <summary>
/// Ties a collection to its descriptor, which describes it, and its updater, which changes it. The
/// Reordable, IsReadOnly and SupportSelection flags state which operations the provider allows.
/// </summary>
public interface ICollectionProvider
{
IList<object> Items { get; }
string Name { get; }
bool Reordable { get; }
bool IsReadOnly { get; }
bool SupportSelection { get; }
ICollectionDescriptor Descriptor { get; }
ICollectionUpdater Updater { get; }
}

/// <summary>
/// Reorder receives a collection of item indices and RemoveAt a single index, so both refer to
/// positions in the provider's Items list.
/// </summary>
public interface ICollectionUpdater
{
void Add(object data);
void Reorder(ICollection<int> reorderedIndices);
void RemoveAt(int index);
}

public interface ICustomEditor
{
bool IsExtension { get; }
string RenderValue(object value);
IEnumerable<DialogButton> RequestButtons(object value);
}

public interface ICustomParser
{
object Parse(object value);
CultureInfo UserCulture { get; set; }
}

/// <summary>
/// ExtractItem goes the other way from DescribeItem, rebuilding an item object from its row
/// description.
/// </summary>
public interface IEditableCollectionDescriptor : ICollectionDescriptor
{
object ExtractItem(CollectionItemDescription description);
}

/// <summary>
/// The new keyword hides the base Items with a set-only property. Through a variable of this
/// interface type Items can only be assigned, so reading it needs a cast to ICollectionProvider.
/// </summary>
public interface IEditableCollectionProvider : ICollectionProvider
{
new IList<object> Items { set; }
}

/// <summary>
/// Extends IFieldTemplate, so an implementer must provide both InstantiateIn overloads, with and
/// without the stateSetter expression.
/// </summary>
public interface IEditableFieldTemplate : IFieldTemplate
{
void InstantiateIn(Control container, FieldDescription field, ValueExpression stateSetter);
}

public interface IFieldTemplate
{
void InstantiateIn(Control container, FieldDescription field);
}

/// <summary>
/// Value is typed object and Type reports its type, while Update takes a string, so an
/// implementation has to convert the text back to Type itself.
/// </summary>
public interface IPropertyDescription
{
string Description { get; }
ICustomEditor CustomEditor { get; }
ICustomParser CustomParser { get; }
Type Type { get; }
string Name { get; }
bool Readonly { get; }
object Value { get; }
void Update(string value);
}

public interface IPropertyProvider
{
IEnumerable<IPropertyDescription> Properties { get; }
}

/// <summary>
/// Receives a sequence of string values and returns the sequence to keep, which may be shorter.
/// </summary>
public interface IPropertyValuesFilter
{
IEnumerable<string> Filter(IEnumerable<string> values);
}

internal interface ISemanticModelProvider
{
QuaveRen.DataModel.SemanticModeling.Definition.SemanticModel SemanticModel { get; }
}

/// <summary>
/// The provider is settable, so the client receives its semantic model source from outside rather
/// than creating one.
/// </summary>
internal interface ISemanticModelProviderClient
{
ISemanticModelProvider SemanticModelProvider { get; set; }
}

public interface IStatusListener
{
string Message { get; set; }
StatusListenerState State { get; set; }
}

/// <summary>
/// Exposes a settable listener, whose Message and State the provider can then set.
/// </summary>
public interface IStatusProvider
{
IStatusListener Listener { get; set; }
}

/// <summary>
/// Numbering starts at 1 with no zero member, so default(MessageType) is 0, which matches none of
/// the named values.
/// </summary>
[ClientStaticObject("SideWinder", "MessageType")]
internal enum MessageType
{
Message = 1,
Warning = 2,
Error = 3,
}

/// <summary>
/// Notification is 0, so an unset field of this type reads as Notification, not None.
/// </summary>
[ClientStaticObject("SideWinder", "StatusListenerState")]
public enum StatusListenerState
{
Notification = 0,
None = 1,
Warning = 2,
Error = 3,
}

}
namespace QuaveRen.Server.Management.Controls.CallbackContract
{

/// <summary>
/// Because the enum carries DataContract, only members marked EnumMember are serialized. Both are
/// marked, and a default value of 0 reads as Success.
/// </summary>
[DataContract]
[ClientStaticObject("SideWinder.Callbackable", "CallbackStatus")]
internal enum CallbackStatus
{
[EnumMember]
Success = 0,
[EnumMember]
Fail = 1,
}

}
namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{

/// <summary>
/// Values rise with severity from 0 to 2. StatusListenerState uses 2 for Warning and 3 for Error,
/// so casting one enum to the other by number gives the wrong state: Error 2 here becomes Warning
/// there.
/// </summary>
internal enum DeploymentStatus
{
Success = 0,
Warning = 1,
Error = 2,
}

/// <summary>
/// One Format overload exists for each kind of referenced model element: entity, attribute and role
/// path item.
/// </summary>
internal interface IAttributeReferenceVisitor
{
string Format(QuaveRen.DataModel.SemanticModeling.Definition.Entity entity);
string Format(QuaveRen.DataModel.SemanticModeling.Definition.Attribute attribute);
string Format(QuaveRen.DataModel.SemanticModeling.Definition.RolePathItem pathItem);
}

}
namespace QuaveRen.Server.Management.DsvCompatibilityChecking
{

internal interface IProcedureColumnsProvider
{
/// <summary>
/// A null commandTimeout lets the implementation choose its own timeout. The parameters dictionary
/// maps string keys to object values.
/// </summary>
IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> GetColumns(string schema, string name, IDictionary<string, object> parameters, int? commandTimeout);
}

internal interface IProcedureParametersProvider
{
/// <summary>
/// Returns a dictionary keyed by string, where each value pairs a DataType with an Expression.
/// </summary>
IDictionary<string, KeyValuePair<QuaveRen.DataModel.SemanticModeling.Definition.DataType, QuaveRen.DataModel.SemanticModeling.Definition.Expression>> GetParameters(QuaveRen.DataModel.SemanticModeling.Definition.DataSourceView dataSourceView, string schema, string name);
}

}
namespace QuaveRen.Server.Management.Resources
{

internal interface IResourceManager
{
string GetString(string resourceKey);
}

}
namespace QuaveRen.Server.Management.Servicing
{

/// <summary>
/// Passed to CreateSemanticModelGenerator to choose the level, attribute, role or entity, at which
/// the generator works.
/// </summary>
public enum GeneratorScope
{
Attribute = 0,
Role = 1,
Entity = 2,
}

/// <summary>
/// The second CreateDataSourceViewGenerator overload adds a list of unit descriptions. The
/// regenerator method takes no scope, unlike CreateSemanticModelGenerator.
/// </summary>
internal interface IGeneratorFactory
{
QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.IDataSourceViewGenerator CreateDataSourceViewGenerator(QuaveRen.DataModel.SemanticModeling.Definition.DataSource dataSource, int? timeout);
QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.IDataSourceViewGenerator CreateDataSourceViewGenerator(QuaveRen.DataModel.SemanticModeling.Definition.DataSource dataSource, int? timeout, IEnumerable<QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.IDataSourceViewUnitDescription> units);
QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.IBindingFactory CreateBindingFactory(QuaveRen.DataModel.SemanticModeling.Definition.DataSourceView dsv);
QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.ISemanticModelGenerator CreateSemanticModelGenerator(QuaveRen.DataModel.SemanticModeling.Definition.DataSourceView dataSourceView, GeneratorScope scope);
QuaveRen.DataModel.SemanticModeling.Extensibility.Generation.ISemanticModelGenerator CreateSemanticModelRegenerator(QuaveRen.DataModel.SemanticModeling.Definition.DataSourceView dataSourceView);
}

/// <summary>
/// Supplies the UserContext for the current caller when code needs one.
/// </summary>
internal interface IUserContextProvider
{
QuaveRen.Server.Security.UserContext GetUserContext();
}

}
