using System;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Describe a column in the display table.
    /// </summary>
    public sealed class ColumnDescription
    {
        /// <summary>
        /// Stays null until set. Label then falls back to Name, so setting it to null restores the
        /// fallback.
        /// </summary>
        private string _label;

        public string Name { get; set; } 

        /// <summary>
        /// Gets or sets an optional label.
        /// </summary>
        public string Label { get { return _label ?? Name; } set { _label = value; } }

        public Type Type { get; set; }

        public bool IsEditable { get; set; }

        public bool ShowFilter { get; set; }

        public bool ShowSelectAll { get; set; } 

        public IFieldTemplate Template { get; set; } 
    }
}
