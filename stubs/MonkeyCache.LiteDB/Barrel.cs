// Stands in for MonkeyCache.LiteDB (MonkeyCache): the cache is a LiteDB database, the file
// <Barrel.ApplicationId>.db in the app's data folder (MELDERIO_DATA), holding each entry as JSON
// with its expiry time.
using System;
using System.IO;
using LiteDB;
using MonkeyCache;
using Newtonsoft.Json;

namespace MonkeyCache
{
    public interface IBarrel
    {
        void Add<T>(string key, T data, TimeSpan expireIn);
        T Get<T>(string key);
        void Empty(params string[] key);
        void EmptyExpired();
    }
}

namespace MonkeyCache.LiteDB
{
    public class Barrel : IBarrel
    {
        public static string ApplicationId { get; set; }

        public static IBarrel Current { get; } = new Barrel();

        // Opened per call in shared mode, so threads and processes using the same file take turns.
        static LiteDatabase Open()
        {
            var folder = Environment.GetEnvironmentVariable("MELDERIO_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melderio");
            Directory.CreateDirectory(folder);
            return new LiteDatabase($"Filename={Path.Combine(folder, ApplicationId + ".db")};Connection=shared");
        }

        public void Add<T>(string key, T data, TimeSpan expireIn)
        {
            using (var db = Open())
            {
                db.GetCollection("barrel").Upsert(new BsonDocument
                {
                    ["_id"] = key,
                    ["contents"] = JsonConvert.SerializeObject(data),
                    ["expiration"] = DateTime.UtcNow.Add(expireIn).Ticks
                });
            }
        }

        // Expired entries are still returned until EmptyExpired removes them.
        public T Get<T>(string key)
        {
            using (var db = Open())
            {
                var entry = db.GetCollection("barrel").FindById(key);
                return entry == null ? default(T) : JsonConvert.DeserializeObject<T>(entry["contents"].AsString);
            }
        }

        public void Empty(params string[] key)
        {
            using (var db = Open())
            {
                foreach (var k in key)
                {
                    db.GetCollection("barrel").Delete(k);
                }
            }
        }

        public void EmptyExpired()
        {
            using (var db = Open())
            {
                db.GetCollection("barrel").DeleteMany(Query.LT("expiration", DateTime.UtcNow.Ticks));
            }
        }
    }
}
