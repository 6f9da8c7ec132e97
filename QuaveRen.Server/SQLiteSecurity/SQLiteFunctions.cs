namespace QuaveRen.Server.SQLiteSecurity {
    using System;
    using System.Data.SQLite;

    /// <summary>
    /// Creates and registers custom SQLite functions that are not supported by the default
    /// SQLite library.
    /// </summary>
    internal static class SQLiteFunctions {
        /// <summary>
        /// Automatically registers the functions in the assembly.
        /// </summary>
        static SQLiteFunctions() {
            // Registration is global to System.Data.SQLite, so every connection opened afterwards
            // can use ARSUN and ARSRN; running this once per process is enough.
            SQLiteFunction.RegisterFunction(typeof(UserNameCollation));
            // A schema or query that names either collation needs this registration to have run
            // before the statement is prepared.
            SQLiteFunction.RegisterFunction(typeof(RoleNameCollation));
        }

        /// <summary>
        /// Registers the SQLite functions.
        /// </summary>
        public static void Register() {
            // All functions in this assembly are automatically registered
            // in the static constructor.
        }

        /// <summary>
        /// Creates a collation for the UserName column.
        /// </summary>
        [SQLiteFunction(Name = "ARSUN", FuncType = FunctionType.Collation)]
        private sealed class UserNameCollation : SQLiteFunction {
            /// <summary>
            /// Compares two user names in a case insensitive manner.
            /// </summary>
            /// <param name="x">The first user name.</param>
            /// <param name="y">The second user name.</param>
            /// <returns>0 if the names are equal, a negative value if the left one is less than the right one, or a positive value if the left one is greater than the right one</returns>
            public override int Compare(string x, string y) {
                // The invariant culture keeps ordering and uniqueness the same on every server
                // locale, so "ADMIN" and "admin" count as one user name regardless of the
                // machine's culture.
                return String.Compare(
                    x,
                    y,
                    StringComparison.InvariantCultureIgnoreCase
                );
            }
        }

        /// <summary>
        /// Creates a collation for the RoleName column.
        /// </summary>
        [SQLiteFunction(Name = "ARSRN", FuncType = FunctionType.Collation)]
        private sealed class RoleNameCollation : SQLiteFunction {
            /// <summary>
            /// Compares two role names in a case insensitive manner.
            /// </summary>
            /// <param name="x">The first role name.</param>
            /// <param name="y">The second role name.</param>
            /// <returns>0 if the names are equal, a negative value if the left one is less than the right one, or a positive value if the left one is greater than the right one</returns>
            public override int Compare(string x, string y) {
                // This matches the user name rule; changing either comparison can break ordering
                // or uniqueness for rows already stored under the old rule.
                return String.Compare(
                    x,
                    y,
                    StringComparison.InvariantCultureIgnoreCase
                );
            }
        }
    }
}
