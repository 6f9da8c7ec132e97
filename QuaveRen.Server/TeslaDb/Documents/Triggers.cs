using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Documents
{
    /// <summary>
    /// What a trigger sees of a write. Old is null on insert, New is null on delete; both hold the
    /// documents as JSON. A Before trigger runs inside the writer's unit of work and refuses the
    /// write by throwing.
    /// </summary>
    public class TriggerArgs
    {
        public IDocumentSession Session { get; internal set; }

        public IDocumentEnvelope<JObject> Old { get; internal set; }

        public IDocumentEnvelope<JObject> New { get; internal set; }

        /// <summary>The status the document will have after the write.</summary>
        public DocumentStatus NewStatus { get; internal set; }
    }

    /// <summary>What an access control list trigger sees: the document and its new list.</summary>
    public class AclTriggerArgs
    {
        public IDocumentSession Session { get; internal set; }

        public IDocumentEnvelope<JObject> New { get; internal set; }

        public AccessControlEntry[] NewAcl { get; internal set; }
    }

    /// <summary>The triggers of an engine, by document type; each kind runs in the order added.</summary>
    public class DocumentEngineTriggers
    {
        internal enum Kind
        {
            BeforeInsert,
            AfterInsert,
            BeforeUpdate,
            BeforeDelete,
            AfterDelete,
            AfterAnyUpdate
        }

        private readonly Dictionary<string, List<Tuple<Kind, Action<TriggerArgs>>>> _triggers =
            new Dictionary<string, List<Tuple<Kind, Action<TriggerArgs>>>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<Tuple<bool, Action<AclTriggerArgs>>>> _aclTriggers =
            new Dictionary<string, List<Tuple<bool, Action<AclTriggerArgs>>>>(StringComparer.OrdinalIgnoreCase);

        public void BeforeInsert<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.BeforeInsert, trigger);

        public void AfterInsert<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.AfterInsert, trigger);

        public void BeforeUpdate<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.BeforeUpdate, trigger);

        public void BeforeDelete<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.BeforeDelete, trigger);

        public void AfterDelete<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.AfterDelete, trigger);

        /// <summary>Runs after every insert, update and delete of the type.</summary>
        public void AfterAnyUpdate<T>(Action<TriggerArgs> trigger) => Add<T>(Kind.AfterAnyUpdate, trigger);

        public void BeforeAclUpdate<T>(Action<AclTriggerArgs> trigger) => AddAcl<T>(true, trigger);

        public void AfterAclUpdate<T>(Action<AclTriggerArgs> trigger) => AddAcl<T>(false, trigger);

        internal void Run(string collectionName, Kind kind, TriggerArgs args)
        {
            List<Tuple<Kind, Action<TriggerArgs>>> list;
            if (!_triggers.TryGetValue(collectionName, out list)) return;
            foreach (var trigger in list.ToArray())
            {
                if (trigger.Item1 == kind)
                    trigger.Item2(args);
            }
        }

        internal bool Has(string collectionName, Kind kind)
        {
            List<Tuple<Kind, Action<TriggerArgs>>> list;
            return _triggers.TryGetValue(collectionName, out list) && list.Exists(t => t.Item1 == kind);
        }

        internal void RunAcl(string collectionName, bool before, AclTriggerArgs args)
        {
            List<Tuple<bool, Action<AclTriggerArgs>>> list;
            if (!_aclTriggers.TryGetValue(collectionName, out list)) return;
            foreach (var trigger in list.ToArray())
            {
                if (trigger.Item1 == before)
                    trigger.Item2(args);
            }
        }

        private void Add<T>(Kind kind, Action<TriggerArgs> trigger)
        {
            var name = Conventions.GetCollectionName<T>();
            List<Tuple<Kind, Action<TriggerArgs>>> list;
            if (!_triggers.TryGetValue(name, out list))
                _triggers[name] = list = new List<Tuple<Kind, Action<TriggerArgs>>>();
            list.Add(Tuple.Create(kind, trigger));
        }

        private void AddAcl<T>(bool before, Action<AclTriggerArgs> trigger)
        {
            var name = Conventions.GetCollectionName<T>();
            List<Tuple<bool, Action<AclTriggerArgs>>> list;
            if (!_aclTriggers.TryGetValue(name, out list))
                _aclTriggers[name] = list = new List<Tuple<bool, Action<AclTriggerArgs>>>();
            list.Add(Tuple.Create(before, trigger));
        }
    }
}
