using System.CodeDom.Compiler;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using QuaveRen.Server.Management.Data;

namespace QuaveRen.Server.Management.Data
{
  /// <summary>
  /// Represents a database column.
  /// </summary>
  public class ColumnContract
  {
      /// <summary>
      /// Gets or sets the name.
      /// </summary>
      /// <value>
      /// The name.
      /// </value>
      public string Name { get; set; }
      
      /// <summary>
      /// Gets or sets the data base name.
      /// </summary>
      /// <value>
      /// The name of the db.
      /// </value>
      public string DbName { get; set; }

      /// <summary>
      /// Gets a value indicating whether this instance is expression.
      /// </summary>
      /// <value>
      /// <c>true</c> if this instance is expression; otherwise, <c>false</c>.
      /// </value>
      public bool IsExpression { get; internal set; }
  }
}
