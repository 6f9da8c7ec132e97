-- Schema of the schedule database (ScheduleDataContext), version 10.
CREATE TABLE [DBVersion] (
    [Version] integer NOT NULL PRIMARY KEY
);
CREATE TABLE [Schedule] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [Enabled] bit NOT NULL,
    [RecurrenceSet] blob NOT NULL
);
CREATE TABLE [ScheduleLog] (
    [ScheduleId] integer NOT NULL PRIMARY KEY REFERENCES [Schedule] ([Id]),
    [IsActive] bit NOT NULL,
    [LastOccurrence] datetime NOT NULL,
    [Count] integer NOT NULL,
    [Data] blob NULL
);
CREATE TABLE [Distribution] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [Methods] blob NOT NULL
);
CREATE TABLE [CachePolicy] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [CacheItemPriority] tinyint NOT NULL,
    [AbsoluteExpirationAppendage] integer NULL,
    [SlidingExpiration] integer NULL
);
CREATE TABLE [JobEntryTemplate] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [AccessionCode] varchar(128) NOT NULL,
    [JobEntryPriority] tinyint NOT NULL,
    [Data] blob NOT NULL,
    [Version] int NOT NULL
);
CREATE TABLE [Policy] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TargetId] varchar(256) NOT NULL,
    [ParentId] varchar(256) NULL,
    [Name] varchar(256) NOT NULL,
    [CreationDate] datetime NOT NULL,
    [CreatedBy] varchar(256) NOT NULL,
    [ModifiedDate] datetime NOT NULL,
    [ModifiedBy] varchar(256) NOT NULL,
    [Type] integer NOT NULL,
    [SharedPolicyTemplateId] varchar(256) NULL,
    [Schedule_Id] integer NULL REFERENCES [Schedule] ([Id]),
    [Distribution_Id] integer NULL REFERENCES [Distribution] ([Id]),
    [CachePolicy_Id] integer NULL REFERENCES [CachePolicy] ([Id]),
    [JobEntryTemplate_Id] integer NULL REFERENCES [JobEntryTemplate] ([Id])
);
INSERT INTO [DBVersion] ([Version]) VALUES (10);
