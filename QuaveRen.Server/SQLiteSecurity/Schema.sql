-- Tables of the SQLite role provider (SQLiteRoleProvider): run once on a new database file.
-- Names are compared by the provider's queries (COLLATE ARSRN / ARSUN, case-insensitive).
CREATE TABLE IF NOT EXISTS `Roles` (
    Rolename        TEXT NOT NULL,
    ApplicationName TEXT NOT NULL,
    PRIMARY KEY (Rolename, ApplicationName)
);

CREATE TABLE IF NOT EXISTS `UsersInRoles` (
    Username        TEXT NOT NULL,
    Rolename        TEXT NOT NULL,
    ApplicationName TEXT NOT NULL,
    PRIMARY KEY (Username, Rolename, ApplicationName)
);

CREATE TABLE IF NOT EXISTS `Permissions` (
    Rolename   TEXT NOT NULL,
    Resource   TEXT NOT NULL,
    Permission INTEGER NOT NULL,
    PRIMARY KEY (Rolename, Resource)
);
