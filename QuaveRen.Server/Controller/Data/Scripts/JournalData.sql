-- Schema of the journal database (JournalDataContext), version 5.
CREATE TABLE [DBVersion] (
    [Version] integer NOT NULL PRIMARY KEY
);
CREATE TABLE [Job] (
    [AccessionCode] varchar(2147483647) NOT NULL PRIMARY KEY,
    [AccessionHash] varchar(32) NOT NULL,
    [AccessionString] varchar(8000) NOT NULL,
    [Data] blob NOT NULL
);
CREATE TABLE [Task] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [AccessionCode] varchar(128) NOT NULL REFERENCES [Job] ([AccessionCode]),
    [Data] blob NOT NULL
);
CREATE TABLE [JobEntry] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AccessionCode] varchar(128) NOT NULL REFERENCES [Job] ([AccessionCode]),
    [JobEntryPriority] tinyint NOT NULL,
    [ScheduledTime] datetime NOT NULL,
    [JobEntryStatus] tinyint NOT NULL,
    [Details] blob NULL,
    [CreationDate] datetime NOT NULL,
    [ModifiedDate] datetime NOT NULL
);
CREATE TABLE [JobRequest] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [JobEntryId] uniqueidentifier NOT NULL REFERENCES [JobEntry] ([Id]),
    [JobRequestStatus] tinyint NOT NULL,
    [CreationDate] datetime NOT NULL,
    [ModifiedDate] datetime NOT NULL
);
CREATE TABLE [TaskEntry] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TaskEntryStatus] tinyint NOT NULL,
    [Assignee] uniqueidentifier NULL,
    [Percentage] integer NULL,
    [Details] blob NULL,
    [JobEntry_Id] uniqueidentifier NOT NULL REFERENCES [JobEntry] ([Id]),
    [Task_Id] integer NOT NULL REFERENCES [Task] ([Id])
);
INSERT INTO [DBVersion] ([Version]) VALUES (5);
