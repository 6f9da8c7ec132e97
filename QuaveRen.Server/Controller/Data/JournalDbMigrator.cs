/*
 * Entity Framework initializer that upgrades the journal database in place. It creates the
 * database if needed, reads the stored schema version, and runs each registered updater whose key
 * equals the running version. It then stores the version it reached. The updaters rewrite the
 * ';'-joined Data blobs of jobs and tasks, padding RenderReport arrays and then moving or filling
 * fixed slots, or rebuild job entry details from their first task entry. A single SaveChanges at
 * the end saves every change together with the new version row.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents database migration to accommodate possible changes of the current schema database
    /// </summary>
    public class JournalDbMigrator : IDatabaseInitializer<JournalDataContext>
    {
        /// <summary>
        /// These are the element counts a RenderReport array is padded to before the version 4 and
        /// version 5 rewrites. The version 5 rewrite fills index 14, the last slot of a 15-element
        /// array.
        /// </summary>
        private const int ExpectedLengthOfArrayInVersion4 = 14;
        private const int ExpectedLengthOfArrayInVersion5 = 15;

        /// <summary>
        /// Each updater is keyed by the stored version it upgrades from, and each step raises the
        /// version by one.
        /// </summary>
        private static readonly Dictionary<int, Action<JournalDataContext>> Updaters;

        static JournalDbMigrator()
        {
            Updaters = new Dictionary<int, Action<JournalDataContext>>();

            Updaters.Add(2, (context) => JobEntryDetailsUpdater(context));
            Updaters.Add(3, (context) => DataElementsOrderUpdater(context));
            Updaters.Add(4, (context) => DataElementsUpdater(context));
        }

        /// <summary>
        /// Runs the updaters which need to be executed before actual start
        /// </summary>
        /// <param name="context">Database context</param>
        public void InitializeDatabase(JournalDataContext context)
        {
            DatabaseScripts.EnsureCreated(context, "JournalData");
            // SingleOrDefault throws if more than one version row exists.
            var dbVersion = context.DbVersions.SingleOrDefault();
            var version = dbVersion.IfNotNull(c => c.Version);

            // The chain relies on enumeration visiting keys 2, 3 and 4 in that order. A database
            // at version 2 runs all three updaters and ends at 5. One at 3 runs keys 3 and 4. One
            // at 5, or at any unregistered version, runs none and keeps its number.
            foreach (var updater in Updaters)
            {
                if (version == updater.Key)
                {
                    updater.Value(context);
                    version += 1;
                }
            }

            if (dbVersion != null)
            {
                context.DbVersions.Remove(dbVersion);
            }

            context.DbVersions.Add(new DBVersion { Version = version });

            context.SaveChanges();
        }

        private static void DataElementsOrderUpdater(JournalDataContext context)
        {
            context.Jobs.ForEach(x =>
            {
                x.Data.IfNotNull(_ =>
                {
                    // Job Data holds several elements joined by ';', and each element is itself a
                    // ';'-joined array. Each element is split, padded, has its user context moved
                    // from index 8 to 12, and is rejoined. ShiftElement moves items 9 to 12 down
                    // one place and puts the old item 8 at index 12.
                    x.Data = SerializationExtension.GetBytes(
                        SerializationExtension.JoinEscaped(
                            SerializationExtension.SplitEscaped(SerializationExtension.GetString(x.Data), ';')
                                .Select(y => SerializationExtension.JoinEscaped(MoveUserContext(FixCountOfItems(SerializationExtension.SplitEscaped(y, ';').ToArray(), ExpectedLengthOfArrayInVersion4), 8, 12), ';')),
                            ';'));
                    return x.Data;
                });
            });

            context.Tasks.ForEach(x =>
            {
                x.Data.IfNotNull(_ =>
                {
                    // Task Data is a single ';'-joined array, so it needs only one level of
                    // splitting.
                    return x.Data = SerializationExtension.GetBytes(SerializationExtension.JoinEscaped(MoveUserContext(FixCountOfItems(SerializationExtension.SplitEscaped(SerializationExtension.GetString(x.Data), ';').ToArray(), ExpectedLengthOfArrayInVersion4), 8, 12), ';')); 
                });
            });
        }

        private static void JobEntryDetailsUpdater(JournalDataContext context)
        {
            var collection = context.JobEntries.Select(jobEntry => new { jobEntry, taskEntries = jobEntry.TaskEntries });
            foreach (var i in collection.Select(j => new { JobEntry = j.jobEntry, TaskEntries = j.taskEntries }))
            {
                // Job entries without task entries keep their details unchanged.
                var task = i.TaskEntries.FirstOrDefault();
                if (task != null)
                {
                    ITaskResult taskResult = task.Details.IfNotNull(c => c.FromBinaryData<ITaskResult>());
                    i.JobEntry.Details = JobEntryDetails.GetBytes(task.Id, taskResult);
                }
            }
        }

        private static void DataElementsUpdater(JournalDataContext context)
        {
            context.Jobs.ForEach(x =>
            {
                x.Data.IfNotNull(_ =>
                {
                    // Uses the same nesting as the version 4 rewrite, but pads to 15 elements and
                    // writes "0" at index 14.
                    x.Data = SerializationExtension.GetBytes(
                        SerializationExtension.JoinEscaped(
                            SerializationExtension.SplitEscaped(
                                SerializationExtension.GetString(x.Data), ';').Select(
                                    y => SerializationExtension.JoinEscaped(
                                        InitElement(FixCountOfItems(SerializationExtension.SplitEscaped(y, ';').ToArray(), ExpectedLengthOfArrayInVersion5), ExpectedLengthOfArrayInVersion4, "0"), ';')), 
                                    ';'));
                    return x.Data;
                });
            });

            context.Tasks.ForEach(x =>
            {
                x.Data.IfNotNull(_ =>
                {
                    return x.Data = SerializationExtension.GetBytes(
                        SerializationExtension.JoinEscaped(
                            InitElement(FixCountOfItems(SerializationExtension.SplitEscaped(SerializationExtension.GetString(x.Data), ';').ToArray(), ExpectedLengthOfArrayInVersion5), ExpectedLengthOfArrayInVersion4, "0"), ';'));
                });
            });
        }

        private static string[] FixCountOfItems(string[] array, int expectedLengthOfArray)
        {
            // Only RenderReport arrays shorter than the expected length grow, and Array.Resize
            // fills the new slots with null. Longer arrays and other arrays come back unchanged.
            if (string.Equals(array.FirstOrDefault(), "RenderReport") && array.Length < expectedLengthOfArray)
            {
                Array.Resize(ref array, expectedLengthOfArray);
            }
            
            return array;
        }

        //<version 5>
        private static string[] InitElement(string[] array, int index, string value)
        {
            // The array is returned unchanged when its first element is non-empty and it is either
            // not RenderReport or already holds the value. Otherwise, including when the first
            // element is empty, the array is grown to fit the index and the value is written. For
            // example, a 15-element RenderReport array with null at index 14 gets "0" there.
            if (!string.IsNullOrEmpty(array.FirstOrDefault()))
            {
                if (!string.Equals(array[0], "RenderReport") || array[index] == value)
                {
                    return array;
                }
            }

            if (array.Length <= index)
            {
                Array.Resize(ref array, index + 1);
            }

            array[index] = value;
            return array;
        }        

        //<version 4>
        private static string[] MoveUserContext(string[] array, int oldIndex, int newIndex)
        {
            // The shift happens only when the indexes differ and either the first element is empty
            // or the array is RenderReport with an item at oldIndex that deserializes.
            if ((!string.IsNullOrEmpty(array[0]) && 
                (!string.Equals(array[0], "RenderReport") || !IsUserContext(array[oldIndex]))) || oldIndex == newIndex)
            {
                return array;
            }

            return array.ShiftElement(oldIndex, newIndex);
        }

        private static bool IsUserContext(string item)
        {
            // Any exception from Deserialize counts as "not a user context".
            try
            {
                item.Deserialize();   
            }
            catch (System.Exception)
            {
                return false;
            }
            
            return true;
        }
    }
}
