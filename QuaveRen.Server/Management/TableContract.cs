/*
 * Describes a table-like item for management callers: display name, binding, table kind,
 * description text and a restriction flag; ProcedureContract extends it with parameters.
 */
using System;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
namespace QuaveRen.Server.Management
{
    public class TableContract
    {
        public string FriendlyName;

        public string Binding { get; set; }

        public TableType Type { get; set; }
            
        public string Description { get; set; }

        public bool IsRestricted { get; set; }
    }
}
