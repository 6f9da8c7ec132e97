-- Schema of the controller database (ControllerDataContext), version 6.
CREATE TABLE [DBVersion] (
    [Version] integer NOT NULL PRIMARY KEY
);
CREATE TABLE [License] (
    [ProductKey] varchar(24) NOT NULL PRIMARY KEY,
    [ActivationNumber] varchar(24) NOT NULL,
    [LicenseKey] varchar(28) NOT NULL
);
CREATE TABLE [Agent] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentStatus] tinyint NOT NULL,
    [AgentVersion] varchar(32) NOT NULL,
    [AgentHost] varchar(255) NULL,
    [RunnerMexEndpoint] varchar(8000) NOT NULL,
    [DiagnosticMexEndpoint] varchar(8000) NOT NULL,
    [ProductKey] varchar(24) NULL REFERENCES [License] ([ProductKey])
);
CREATE TABLE [Cache] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [Key] varchar(255) NOT NULL,
    [AgentId] uniqueidentifier NOT NULL,
    [ExpirationTime] datetime NOT NULL,
    [Priority] tinyint NOT NULL
);
CREATE TABLE [Configuration] (
    [ConfigurationSection] tinyint NOT NULL PRIMARY KEY,
    [Settings] varchar(8000) NOT NULL
);
INSERT INTO [DBVersion] ([Version]) VALUES (6);
