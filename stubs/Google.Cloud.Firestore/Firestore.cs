// Stand-in for Google Cloud Firestore (the package is not served here): the members CydaNex calls,
// with documents kept in this process by their path, e.g. "triggers/client/sub/phone".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Google.Cloud.Firestore
{
    public sealed class FirestoreDb
    {
        static readonly ConcurrentDictionary<string, FirestoreDb> databases = new ConcurrentDictionary<string, FirestoreDb>();

        internal readonly ConcurrentDictionary<string, Dictionary<string, object>> Documents = new ConcurrentDictionary<string, Dictionary<string, object>>();

        public string ProjectId { get; private set; }

        FirestoreDb(string projectId)
        {
            ProjectId = projectId;
        }

        /// <summary>
        /// Google's FirestoreDb.Create finds the project from the environment when given none, but
        /// this stub throws. Calls with one id share one in-memory database for the life of the
        /// process.
        /// </summary>
        public static FirestoreDb Create(string projectId = null)
        {
            if (string.IsNullOrEmpty(projectId)) throw new InvalidOperationException("A project id is required.");
            return databases.GetOrAdd(projectId, id => new FirestoreDb(id));
        }

        public CollectionReference Collection(string path)
        {
            return new CollectionReference(this, null, path);
        }
    }

    public sealed class CollectionReference
    {
        readonly FirestoreDb db;

        internal CollectionReference(FirestoreDb db, DocumentReference parent, string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A collection id is required.", "id");
            this.db = db;
            Parent = parent;
            Id = id;
            Path = parent == null ? id : parent.Path + "/" + id;
        }

        public string Id { get; private set; }

        public string Path { get; private set; }

        public DocumentReference Parent { get; private set; }

        public DocumentReference Document(string documentId)
        {
            return new DocumentReference(db, this, documentId);
        }

        public Task<QuerySnapshot> GetSnapshotAsync()
        {
            var prefix = Path + "/";
            var documents = db.Documents.Keys
                .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.IndexOf('/', prefix.Length) < 0)
                .OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => Document(k.Substring(prefix.Length)).Snapshot())
                .Where(s => s.Exists)
                .ToList();
            return Task.FromResult(new QuerySnapshot(documents));
        }
    }

    public sealed class DocumentReference
    {
        readonly FirestoreDb db;

        internal DocumentReference(FirestoreDb db, CollectionReference parent, string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A document id is required.", "id");
            this.db = db;
            Parent = parent;
            Id = id;
            Path = parent.Path + "/" + id;
        }

        public string Id { get; private set; }

        public string Path { get; private set; }

        public CollectionReference Parent { get; private set; }

        public CollectionReference Collection(string path)
        {
            return new CollectionReference(db, this, path);
        }

        /// <summary>
        /// Only an IDictionary&lt;string, object&gt; is accepted here, and anything else fails the
        /// cast. The real SetAsync also takes anonymous types and attributed classes.
        /// </summary>
        public Task<WriteResult> SetAsync(object documentData)
        {
            db.Documents[Path] = new Dictionary<string, object>((IDictionary<string, object>)documentData);
            return Task.FromResult(new WriteResult(DateTime.UtcNow));
        }

        public Task<WriteResult> DeleteAsync()
        {
            Dictionary<string, object> removed;
            db.Documents.TryRemove(Path, out removed);
            return Task.FromResult(new WriteResult(DateTime.UtcNow));
        }

        public Task<DocumentSnapshot> GetSnapshotAsync()
        {
            return Task.FromResult(Snapshot());
        }

        internal DocumentSnapshot Snapshot()
        {
            Dictionary<string, object> fields;
            db.Documents.TryGetValue(Path, out fields);
            return new DocumentSnapshot(this, fields == null ? null : new Dictionary<string, object>(fields));
        }
    }

    public sealed class DocumentSnapshot
    {
        readonly Dictionary<string, object> fields;

        internal DocumentSnapshot(DocumentReference reference, Dictionary<string, object> fields)
        {
            Reference = reference;
            this.fields = fields;
        }

        public DocumentReference Reference { get; private set; }

        public string Id { get { return Reference.Id; } }

        public bool Exists { get { return fields != null; } }
    }

    public sealed class QuerySnapshot
    {
        internal QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents)
        {
            Documents = documents;
        }

        public IReadOnlyList<DocumentSnapshot> Documents { get; private set; }
    }

    public sealed class WriteResult
    {
        internal WriteResult(DateTime updateTime)
        {
            UpdateTime = updateTime;
        }

        /// <summary>
        /// This is a DateTime from the local clock, where the real WriteResult carries the server's
        /// commit time as a Timestamp.
        /// </summary>
        public DateTime UpdateTime { get; private set; }
    }
}
