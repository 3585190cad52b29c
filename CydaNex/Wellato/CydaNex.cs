/*
 * Keeps a Firestore queue of triggers for each subscriber, at the path
 * triggers/{client}/{subscriberId2}/phone, where the client id falls back to the one given to the
 * constructor. Subscribe creates the client and "phone" documents, each holding only a Created
 * stamp. PushTrigger adds an entry under the "phone" document's "pending" subcollection.
 * HasTriggerSubscriber reports through a callback whether the "phone" document exists. Unsubscribe
 * deletes the pending entries first and then the "phone" document.
 */
using System;
using System.Collections.Generic;
using Google.Cloud.Firestore;
using CydaNex;
using System.Threading.Tasks;
using System.IO;

namespace Wellato
{
    public class CydaNex : ITriggerHandler
    {
        readonly string m_FirestoreDatabaseName;
        readonly string m_ClientId;
        readonly FirestoreDb m_FirebaseDb;

        const string c_TriggerCollection = "triggers";
        const string c_TriggerTypeDocument = "phone";

        const string c_FirestoreDefaultWellatoCredentialPath = @"WellatoSv-service-account.json";

        public CydaNex(string dbName, string clientId, string credentialPath = null)
        {
            if(string.IsNullOrEmpty(credentialPath))
            {
                credentialPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, c_FirestoreDefaultWellatoCredentialPath);
            }

            // The variable is set for the whole process, and before FirestoreDb.Create, because
            // Create reads the default credentials from it.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", credentialPath);

            m_FirestoreDatabaseName = dbName;
            m_ClientId = clientId;

            // dbName is passed to Create as the Google Cloud project id.
            m_FirebaseDb = FirestoreDb.Create(dbName);
        }

        public void HasTriggerSubscriber(string subscriberId1, string subscriberId2, string clientId = null, Action<bool> callback = null)
        {
            DocumentReference docRef = GetTriggerDocument(subscriberId1, subscriberId2, clientId);

            // The method returns before the read finishes, and the callback later runs on a
            // thread-pool thread.
            Task.Run(async () =>
            {
                DocumentSnapshot snapshot = await docRef.GetSnapshotAsync();

                if (callback != null)
                {
                    callback(snapshot.Exists);
                }
            });
        }

        public void PushTrigger(string subscriberId1, string subscriberId2, string triggerValue, string profileId, string clientId = null)
        {
            // The 17-digit local timestamp makes ids that sort as strings in time order, so the
            // pending entries list oldest first.
            DocumentReference docRef = GetTriggerDocument(subscriberId1, subscriberId2, clientId)
                .Collection("pending")
                .Document(DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            Dictionary<string, object> docData = new Dictionary<string,object>()
            {
                {"id1", triggerValue },
                {"id2", profileId }
            };

            // Blocks the caller until the write completes.
            Task.WaitAll(docRef.SetAsync(docData));
        }

        public void Subscribe(string subscriberId1, string subscriberId2, string clientId = null)
        {
            CollectionReference collRef = m_FirebaseDb.Collection(c_TriggerCollection);

            // Each level is written as a real document with its own Created field, so the parents
            // exist in their own right and are not just path segments.
            DocumentReference clientRef = collRef.CreateDocument(clientId ?? m_ClientId);
            CollectionReference subscriberRef = clientRef.Collection(subscriberId2);

            DocumentReference triggerTypeRef = subscriberRef.CreateDocument(c_TriggerTypeDocument);
        }

        public void Unsubscribe(string subscriberId1, string subscriberId2, string clientId = null)
        {
            DocumentReference triggerRef = GetTriggerDocument(subscriberId1, subscriberId2, clientId);
            CollectionReference collRef = triggerRef.Parent;

            // The queued entries go with the subscription, or they would come back on a new one.
            Task.WaitAll(DeleteCollection(triggerRef.Collection("pending")));
            // The document is deleted only after its subcollection, because deleting a Firestore
            // document leaves its subcollections in place.
            Task.WaitAll(triggerRef.DeleteAsync());
        }
        
        DocumentReference GetTriggerDocument(string id1, string id2, string clientId = null)
        {
            return m_FirebaseDb.Collection(c_TriggerCollection).Document(clientId ?? m_ClientId).Collection(id2).Document(c_TriggerTypeDocument);
        }

        static async Task DeleteCollection(CollectionReference collectionReference)
        {
            IReadOnlyList<DocumentSnapshot> documents = (await collectionReference.GetSnapshotAsync()).Documents;

            while (documents.Count > 0)
            {
                foreach (DocumentSnapshot document in documents)
                {
                    Console.WriteLine("Deleting document {0}", document.Id);
                    await document.Reference.DeleteAsync();
                }

                // The collection is read again after each pass, so entries added during deletion
                // are removed as well, and the loop ends only once a read returns no documents.
                documents = (await collectionReference.GetSnapshotAsync()).Documents;
            }
        }
    }

    public static class FirestoreExtensionMethods
    {
        public static DocumentReference CreateDocument(this CollectionReference colRef, string name)
        {
            DocumentReference docRef = colRef.Document(name);

            Dictionary<string, object> docData = new Dictionary<string, object>()
            {
                {"Created", DateTime.Now.ToString("yyyyMMddHHmmssfff")}
            };
            
            // SetAsync without merge options replaces the whole document, so an existing document
            // is left holding only a fresh Created field.
            Task.WaitAll(docRef.SetAsync(docData));     // Blocking call

            return docRef;
        }
    }
}
