/*
 * Exercises the document engine end to end on real store files in a per-test temp directory. Open
 * builds an engine for the Note type and, on every open, grants the Everyone role Create on
 * "notes" and commits. Each test then works through sessions of fixed users: Alice is only in
 * Everyone, while Bob is also in Editors. Several tests reopen the same file with a fresh engine
 * to check that committed data, revisions and deletions persist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;
using Xunit;

namespace QuaveRen.Tests.TeslaDb
{
    /// <summary>
    /// The tests treat its collection as "notes": Open grants Create there, and that is what lets
    /// Alice insert Notes.
    /// </summary>
    public class Note
    {
        public string Name { get; set; }
        public int Size { get; set; }
    }

    public sealed class DocumentEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory and
        /// store files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tesladb-" + Guid.NewGuid().ToString("N"));
        private static readonly IUser Alice = Users.Create("alice", "alice@localhost", "alice", new[] { "Everyone" });
        private static readonly IUser Bob = Users.Create("bob", "bob@localhost", "bob", new[] { "Everyone", "Editors" });

        public void Dispose()
        {
            // Guarded because a test can finish without the directory ever being created.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Opens the file if it exists or creates it, then re-applies the Everyone grant and
        /// commits it, so each reopen leaves the same rights. Null triggers become an empty
        /// handler.
        /// </summary>
        private IDocumentEngine Open(string file = "store.db", Action<DocumentEngineTriggers> triggers = null, bool createNew = false)
        {
            var engine = new EngineBuilder { DbFile = new FileInfo(Path.Combine(_dir, file)), CreateNew = createNew }
                .WithTriggers(triggers ?? (t => { }))
                .AddDocumentType<Note>()
                .Build();
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                var everyone = session.GetRoleByName("Everyone");
                everyone.Value.GrantCreate("notes", true);
                // The changed role must be written back with Update and committed; editing
                // everyone.Value alone stores nothing.
                session.Update(everyone.Id, everyone.Value);
                session.ApplyChanges();
            }
            return engine;
        }

        private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        private static string Read(Stream s) => new StreamReader(s).ReadToEnd();

        /// <summary>
        /// The job: a user stores a document with content, changes it, finds it by query, sees
        /// only what its list lets it read, shares it, deletes it; the data stay in the file.
        /// </summary>
        [Fact]
        public void UserStoresQueriesSharesAndDeletesDocuments()
        {
            // Declared outside the engine blocks so that the reopened engines below can look up
            // the same document.
            DocumentId id;
            using (var engine = Open())
            {
                using (var alice = engine.OpenSession(Alice))
                {
                    var notes = alice.GetCollection<Note>();
                    // Writes 2 bytes of content with the comment first; the revisions read later
                    // show this as version 1.
                    id = notes.Add(new Note { Name = "plan", Size = 1 }, s => s.Write(Text("v1"), 0, 2), "first");
                    notes.Update(id, new Note { Name = "plan", Size = 2 }, s => s.Write(Text("v2"), 0, 2), "second", true);
                    // The query inside the same session already sees the uncommitted update, with
                    // Size 2.
                    Assert.Equal(2, notes.Where(n => n.Name == "plan").Select(n => n.Size).Single());
                    alice.ApplyChanges();
                }
                using (var bob = engine.OpenSession(Bob))
                {
                    // Bob is not on the document's list yet: the scan skips the note rather than
                    // failing, but a direct Get throws.
                    Assert.Empty(bob.GetCollection<Note>());
                    Assert.Throws<AccessDeniedException>(() => bob.Get<Note>(id));
                }
                using (var alice = engine.OpenSession(Alice))
                {
                    // Appends an Editors Read entry to the existing list, so Alice's own entries
                    // are kept.
                    alice.ReplaceAcl<Note>(id, alice.RetrieveAcl<Note>(id).Concat(new[] { new AccessControlEntry("Editors", Operations.Read) }));
                    alice.ApplyChanges();
                }
                using (var bob = engine.OpenSession(Bob))
                {
                    var doc = bob.Get<Note>(id);
                    Assert.Equal("alice", doc.CreatedBy);
                    // Masking with Read|Write isolates those two bits. Read alone means Bob can
                    // read but not write; a Read|Write result would fail the assert.
                    Assert.Equal(Operations.Read, doc.EffectiveOps & (Operations.Read | Operations.Write));
                    Assert.Equal("v2", Read(bob.GetContent(doc)));
                    Assert.Throws<AccessDeniedException>(() => bob.GetCollection<Note>().Remove(id));
                }
            }
            // A new engine on the same file proves the commits reached disk.
            using (var engine = Open())
            using (var alice = engine.OpenSession(Alice))
            {
                var revisions = alice.GetCollection<Note>().GetRevisions(id).ToArray();
                Assert.Equal(new[] { 1, 2 }, revisions.Select(r => r.Version));
                // Revision 1 still holds its own content, v1, after the update to v2.
                Assert.Equal("v1", Read(alice.GetCollection<Note>().OpenContentRead(revisions[0])));
                Assert.Equal(1, alice.Get<Note>(id, 1).Value.Size);
                // No ApplyChanges follows this deletion, yet after reopening, the admin finds
                // nothing.
                alice.Delete<Note>(id);
            }
            using (var engine = Open())
            using (var admin = engine.OpenSession(Users.LocalAdmin))
                Assert.Null(admin.Get<Note>(id));
        }

        /// <summary>
        /// The job: a Before trigger refuses a write by throwing; what it wrote is dropped with the
        /// write, and the session goes on.
        /// </summary>
        [Fact]
        public void BeforeTriggerRefusesWrite()
        {
            var calls = new StringBuilder();
            Action<DocumentEngineTriggers> triggers = t =>
            {
                t.BeforeInsert<Note>(e =>
                {
                    calls.Append("B");
                    // The log entry is written through the trigger's own session before the check.
                    // The final assertion shows that this write is dropped along with the refused
                    // insert.
                    e.Session.GetCollection("log").Add(new JObject { ["Note"] = e.New.Value.Value<string>("Name") });
                    if (e.New.Value.Value<int>("Size") < 0) throw new InvalidOperationException("negative");
                });
                t.AfterInsert<Note>(e => calls.Append("A"));
                t.AfterAnyUpdate<Note>(e => calls.Append("U"));
                // Asserts inside the trigger that the update sees the stored value with Size 1.
                t.BeforeUpdate<Note>(e => Assert.Equal(1, e.Old.Value.Value<int>("Size")));
            };
            using (var engine = Open(triggers: triggers))
            using (var admin = engine.OpenSession(Users.LocalAdmin))
            {
                var notes = admin.GetCollection<Note>();
                // The exception thrown by the Before trigger reaches the caller of Add.
                Assert.Throws<InvalidOperationException>(() => notes.Add(new Note { Name = "bad", Size = -1 }));
                var id = notes.Add(new Note { Name = "good", Size = 1 });
                notes.Update(id, new Note { Name = "good", Size = 5 });
                admin.ApplyChanges();
                // The expected trace is B for the refused add, B then A for the good add, and U
                // twice from AfterAnyUpdate. BeforeUpdate appends nothing.
                Assert.Equal("BBAUU", calls.ToString());
                Assert.Equal(new[] { "good" }, admin.GetCollection("log").Scan().Select(d => d.Value.Value<string>("Note")));
            }
        }

        /// <summary>
        /// The job: the store is exported (zip, content and lists included) and imported into a new
        /// store, where ids, owners, lists and content are the same.
        /// </summary>
        [Fact]
        public void ExportedStoreImportsIntoNewStore()
        {
            DocumentId id;
            // The stream outlives the first engine and carries the export into the second store.
            var zip = new MemoryStream();
            using (var engine = Open())
            {
                using (var alice = engine.OpenSession(Alice))
                {
                    id = alice.GetCollection<Note>().Add(new Note { Name = "kept", Size = 3 }, s => s.Write(Text("data"), 0, 4));
                    alice.Share("notes", id);
                    alice.ApplyChanges();
                }
                // Export needs a root session, which only a root user such as the local admin may
                // open.
                using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                    root.Export(zip, new ExportOptions { Zip = true });
            }
            using (var engine = Open("copy.db"))
            {
                using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                {
                    // Rewinds the stream that Export left at its end; otherwise Import would read
                    // nothing.
                    zip.Position = 0;
                    var mapper = root.Import(zip, new ImportOptions { Zip = true });
                    // The mapper returns the original id for the exported key, so ids are kept
                    // across import.
                    Assert.Equal(id, mapper.MapId("$" + id, "notes"));
                    root.ApplyChanges();
                }
                using (var bob = engine.OpenSession(Bob))
                {
                    var doc = bob.Get<Note>(id);
                    Assert.Equal("alice", doc.CreatedBy);
                    Assert.Equal("data", Read(bob.GetContent(doc)));
                    // After the import Bob can read the shared note, and it is the only one he
                    // sees.
                    Assert.Single(bob.GetCollection<Note>());
                }
                // Exactly one role of this name exists for Alice after import.
                Assert.Single(engine.GetUserRoles(Alice).Where(r => r.Name == "user$alice"));
            }
        }

        /// <summary>
        /// Rules of the unit of work: nothing is stored before ApplyChanges, Dispose drops pending
        /// writes, an impersonated view shares them, and a document changed by another session
        /// since it was first written fails the commit.
        /// </summary>
        [Fact]
        public void SessionsCommitDiscardAndDetectConflicts()
        {
            using (var engine = Open())
            {
                DocumentId id;
                using (var alice = engine.OpenSession(Alice))
                {
                    // The insert is pending. The local admin session opened separately below does
                    // not see it, because only committed data is shared between sessions.
                    id = alice.Insert(new Note { Name = "draft" });
                    using (var admin = alice.Impersonate(Users.LocalAdmin))
                        Assert.Equal("draft", admin.Get<Note>(id).Value.Name);
                    using (var other = engine.OpenSession(Users.LocalAdmin))
                        Assert.Null(other.Get<Note>(id));
                }
                // Alice's session was disposed without ApplyChanges, so the draft is gone.
                using (var admin = engine.OpenSession(Users.LocalAdmin))
                {
                    Assert.Null(admin.Get<Note>(id));
                    id = admin.Insert(new Note { Name = "n" });
                    admin.ApplyChanges();
                }
                using (var first = engine.OpenSession(Users.LocalAdmin))
                using (var second = engine.OpenSession(Users.LocalAdmin))
                {
                    first.Update(id, new Note { Name = "first" });
                    second.Update(id, new Note { Name = "second" });
                    // Second commits first, so First's pending update is based on a stale version,
                    // and its commit throws ConcurrencyException.
                    second.ApplyChanges();
                    Assert.Throws<ConcurrencyException>(() => first.ApplyChanges());
                }
            }
        }

        /// <summary>
        /// Rights: creating needs a Create permission of one of the user's roles; a role permission
        /// on a collection reaches all its documents; without Write an update is refused, root
        /// sessions need a root user, and scans skip what the user may not read.
        /// </summary>
        [Fact]
        public void RightsGuardCreateUpdateAndRootSessions()
        {
            using (var engine = Open())
            {
                // A user with no roles has no Create permission anywhere, so even an insert into
                // notes is refused.
                var stranger = Users.Create("eve", "", "eve", new string[0]);
                using (var eve = engine.OpenSession(stranger))
                    Assert.Throws<AccessDeniedException>(() => eve.Insert(new Note { Name = "x" }));
                Assert.Throws<AccessDeniedException>(() => engine.OpenSession<IRootSession>(Alice));

                DocumentId id;
                using (var alice = engine.OpenSession(Alice))
                {
                    id = alice.Insert(new Note { Name = "a" });
                    alice.Insert(new Note { Name = "b" });
                    alice.ApplyChanges();
                }
                using (var admin = engine.OpenSession(Users.LocalAdmin))
                {
                    // A new role with Read on the whole collection. Bob is in Editors, so he reads
                    // both notes although their lists do not name him.
                    var editors = new Role("Editors");
                    editors.Permissions = new[] { new Permission("notes", Operations.Read) };
                    admin.GetCollection<Role>().Add(editors);
                    admin.ApplyChanges();
                }
                // The rights are checked on the engine's role set for Bob, outside any session.
                Assert.True(engine.GetUserRoles(Bob).Can("notes", Operations.Read));
                using (var bob = engine.OpenSession(Bob))
                {
                    Assert.Equal(2, bob.GetCollection<Note>().Count);
                    Assert.False(bob.Can("notes", id, Operations.Write));
                    // Read via the role does not include Write, so the update is refused.
                    Assert.Throws<AccessDeniedException>(() => bob.Update(id, new Note { Name = "changed" }));
                }
            }
        }
    }
}
