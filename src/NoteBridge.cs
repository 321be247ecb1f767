/*
 * Serves a local LiteDB file as a JSON key/value store, driven by action names and JSON payloads
 * passed to CallAsync. Every stored document keeps the record's JSON text in a "data" field, plus
 * a few fields copied out of it for indexed lookups. One static lock serialises the lazy opening
 * of the database, Shutdown and every action. Saving to a content store first copies the previous
 * content into "history". RunHistoryCleanup later thins that history by age and stores a cursor in
 * "history_cleanup" so that later runs only look at newer entries.
 */
using CefSharp;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// 本地 LiteDB 数据服务。
    /// </summary>
    public class NoteBridge
    {
        private const string DbFileName = "biji.db";
        private const string HistoryStore = "history";
        private const string ArticlesStore = "articles";
        private const string TraceLogStore = "trace_log";
        private const string RecycleBinStore = "recycle_bin";
        private const string PreviewTempStore = "preview_temp";     // 预览临时缓存，网页 TTL 5 小时
        /// <summary>
        /// Five hours in milliseconds (18,000,000). Save writes now plus this value into each
        /// preview record's "expiresAt".
        /// </summary>
        private const long PreviewTempTtl = 5L * 60 * 60 * 1000;
        /// <summary>
        /// Holds a single state document with id "history" that records how far cleanup has
        /// progressed.
        /// </summary>
        private const string HistoryCleanupStore = "history_cleanup";
        private const string HistoryCleanupDocumentId = "history";
        /// <summary>
        /// A stored cursor is only trusted when its "version" equals this value; any other value
        /// makes CleanupHistory rescan every history entry.
        /// </summary>
        private const int HistoryCleanupVersion = 2;
        /// <summary>
        /// Kept both inside the record JSON and as an indexed BSON field, so CleanupHistory and
        /// FindHistoryAnchor can run range queries on it.
        /// </summary>
        private const string HistoryAddTimeField = "addtime";
        /// <summary>
        /// Minimum spacing between kept history entries, chosen by age: within 2 days the spacing
        /// is 5 minutes, within 30 days it is 10 minutes, and older entries keep one per hour.
        /// </summary>
        private const long HistoryRecentInterval = 5L * 60 * 1000;
        private const long HistoryMediumInterval = 10L * 60 * 1000;
        private const long HistoryOldInterval = 60L * 60 * 1000;
        private const long HistoryRecentAge = 2L * 24 * 60 * 60 * 1000;
        private const long HistoryMediumAge = 30L * 24 * 60 * 60 * 1000;

        /// <summary>
        /// The accepted store names for RequireStore, which also accepts preview_temp. ExportAll
        /// and ImportAll walk the stores in this order.
        /// </summary>
        private static readonly string[] AllStores =
        {
            "menus", "articles", "rich_text", "markdown", "drawio", "mind",
            "sketch", "excel", "code", "recycle_bin", "trace_log", "history"
        };

        /// <summary>
        /// Saves to these stores take history snapshots. SearchMatchedTitles scans their raw JSON,
        /// except for sketch.
        /// </summary>
        private static readonly string[] ContentStores =
            { "rich_text", "markdown", "drawio", "mind", "sketch", "excel", "code" };

        /// <summary>
        /// Maps a content store to the article "type" value that ResolveArticleId compares against
        /// when it looks up an article by title.
        /// </summary>
        private static readonly Dictionary<string, string> StoreArticleTypes =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "rich_text", "rich" },
                { "markdown", "markdown" },
                { "drawio", "drawio" },
                { "mind", "mind" },
                { "sketch", "sketch" },
                { "excel", "excel" },
                { "code", "code" }
            };

        /// <summary>
        /// In these stores, a record saved without an id gets the current maximum integer id plus
        /// one.
        /// </summary>
        private static readonly HashSet<string> IntIdStores =
            new HashSet<string>(new[] { "menus", "trace_log", "history" }, StringComparer.Ordinal);

        /// <summary>
        /// Static, so every NoteBridge instance shares one lock and one open database.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static LiteDatabase _database;
        /// <summary>
        /// Set once per process by RunHistoryCleanup, whether or not the cleanup succeeds.
        /// </summary>
        private static bool _historyCleanupDone;

        private static LiteDatabase Database
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_database == null)
                    {
                        // The database file sits beside the application base directory, not in a
                        // user profile folder.
                        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DbFileName);
                        _database = new LiteDatabase(path);
                        // Indexes are created when the file is first opened, so that the Find
                        // queries on articleId, addtime, menuId, title and date can use them.
                        _database.GetCollection(HistoryStore).EnsureIndex("articleId");
                        _database.GetCollection(HistoryStore).EnsureIndex(HistoryAddTimeField);
                        var articles = _database.GetCollection(ArticlesStore);
                        articles.EnsureIndex("menuId");
                        articles.EnsureIndex("title");
                        var traces = _database.GetCollection(TraceLogStore);
                        traces.EnsureIndex("articleId");
                        traces.EnsureIndex("date");
                    }
                    return _database;
                }
            }
        }

        /// <summary>
        /// Returns the same lazily opened instance that CallAsync uses, and opens it if it is not
        /// open yet.
        /// </summary>
        internal static LiteDatabase SharedDatabase
        {
            get { return Database; }
        }

        /// <summary>
        /// Disposes the open database and clears the field, so the next access to Database opens
        /// the file again.
        /// </summary>
        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                if (_database == null)
                {
                    return;
                }

                try { _database.Dispose(); }
                catch { /* ignore */ }
                finally { _database = null; }
            }
        }

        /// <summary>
        /// Runs the action on the thread pool, holding SyncRoot for the whole action so that calls
        /// never interleave. Any exception, including bad JSON or an unknown store, becomes a Fail
        /// envelope, so the returned task itself does not fault for handler errors.
        /// </summary>
        public Task<string> CallAsync(string action, string payloadJson)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (SyncRoot)
                    {
                        // Parsing happens inside the try, so malformed payload JSON comes back as
                        // an error envelope.
                        var payload = ParsePayload(payloadJson);
                        // Action names are matched without regard to case; a null action becomes
                        // empty and reaches the default branch.
                        switch ((action ?? string.Empty).ToLowerInvariant())
                        {
                            case "open":
                                // Only confirms that the call path works; the file itself opens
                                // lazily on the first action that touches Database.
                                return Ok(true);
                            case "getall":
                                return Ok(GetAll(RequireStore(payload)));
                            case "gethistory":
                                // A missing articleId becomes an empty string, which
                                // GetHistoryByArticle treats as a request for all history entries.
                                return Ok(GetHistoryByArticle(payload["articleId"] == null ? string.Empty : payload["articleId"].ToString()));
                            case "getarticles":
                                return Ok(GetArticles(payload));
                            case "gettracelogs":
                                return Ok(GetTraceLogs(payload));
                            case "searcharticles":
                                return Ok(SearchArticles(payload["keyword"] == null ? string.Empty : payload["keyword"].ToString()));
                            case "gethistorycontent":
                                return Ok(GetHistoryContent(payload["id"]));
                            case "getarticlestats":
                                return Ok(GetArticleStats(payload));
                            case "getrecyclebin":
                                return Ok(GetRecycleBin());
                            case "getrecyclebinitem":
                                return Ok(GetRecycleBinItem(payload["id"]));
                            case "get":
                                return Ok(Get(RequireStore(payload), payload["key"]));
                            case "add":
                            // "add" and "put" both upsert, so adding a record whose id already
                            // exists replaces it.
                            case "put":
                                // Returns the stored copy of the record, including any generated
                                // id, addtime or expiresAt.
                                return Ok(Save(RequireStore(payload), payload["record"]));
                            case "delete":
                                Delete(RequireStore(payload), payload["key"]);
                                return Ok(true);
                            case "clear":
                                // Removes every document in the store directly, without history
                                // snapshots or preview expiry checks.
                                Database.GetCollection(RequireStore(payload)).DeleteAll();
                                return Ok(true);
                            case "exportall":
                                return Ok(ExportAll());
                            case "importall":
                                ImportAll(payload["data"]);
                                return Ok(true);
                            default:
                                throw new ArgumentException("未知操作：" + action);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Fail(ex.Message);
                }
            });
        }

        /// <summary>
        /// JSON that is not an object, such as an array or a number, becomes an empty object, so
        /// later property lookups return null instead of throwing.
        /// </summary>
        private static JObject ParsePayload(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return new JObject();
            }

            var token = JToken.Parse(payloadJson);
            return token as JObject ?? new JObject();
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive: "Menus" is rejected, and a missing store
        /// becomes an empty string that is also rejected.
        /// </summary>
        private static string RequireStore(JObject payload)
        {
            var store = payload["store"] == null ? string.Empty : payload["store"].ToString();
            if (!AllStores.Contains(store, StringComparer.Ordinal)
                && !string.Equals(store, PreviewTempStore, StringComparison.Ordinal))
            {
                throw new ArgumentException("无效的数据表：" + store);
            }
            return store;
        }

        /// <summary>
        /// Returns the parsed "data" of every document in collection order and skips documents that
        /// have no data.
        /// </summary>
        private static JArray GetAll(string store)
        {
            if (string.Equals(store, PreviewTempStore, StringComparison.Ordinal))
            {
                // Expired previews are purged before reading, so they never appear in the result.
                DeleteExpiredPreviews();
            }

            var collection = Database.GetCollection(store);
            var result = new JArray();
            foreach (var doc in collection.FindAll())
            {
                var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                if (!string.IsNullOrEmpty(data))
                {
                    result.Add(JToken.Parse(data));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the parsed record or null. A null key, a missing document and an empty data
        /// field all give null.
        /// </summary>
        private static JToken Get(string store, JToken key)
        {
            if (key == null || key.Type == JTokenType.Null)
            {
                return null;
            }

            if (string.Equals(store, PreviewTempStore, StringComparison.Ordinal))
            {
                DeleteExpiredPreviews();
            }

            // ToBson keeps the key's JSON type: numeric 5 finds an int _id of 5, but the string
            // "5" does not.
            var doc = Database.GetCollection(store).FindById(ToBson(key));
            if (doc == null || !doc.ContainsKey("data"))
            {
                return null;
            }

            var data = doc["data"].AsString;
            return string.IsNullOrEmpty(data) ? null : JToken.Parse(data);
        }

        /// <summary>
        /// Deletes preview records whose expiresAt is at or before now, and records with no data or
        /// unparsable data. Records with no expiresAt are kept. Ids are collected first and deleted
        /// after the scan, so the collection is not changed while it is being enumerated.
        /// </summary>
        private static void DeleteExpiredPreviews()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var collection = Database.GetCollection(PreviewTempStore);
            var staleIds = new List<BsonValue>();
            foreach (var doc in collection.FindAll())
            {
                if (!doc.ContainsKey("data"))
                {
                    staleIds.Add(doc["_id"]);
                    continue;
                }

                long expiresAt;
                try
                {
                    var json = doc["data"].AsString;
                    if (string.IsNullOrEmpty(json))
                    {
                        staleIds.Add(doc["_id"]);
                        continue;
                    }
                    var parsed = JObject.Parse(json);
                    var token = parsed["expiresAt"];
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        continue; // 无到期时间的记录保留
                    }
                    // A non-numeric expiresAt makes Value<long> throw, and the catch below counts
                    // that record as expired.
                    expiresAt = token.Value<long>();
                }
                catch
                {
                    staleIds.Add(doc["_id"]); // 脏数据按过期处理
                    continue;
                }

                if (expiresAt <= now)
                {
                    staleIds.Add(doc["_id"]);
                }
            }

            foreach (var id in staleIds)
            {
                collection.Delete(id);
            }
        }

        /// <summary>
        /// Chooses the key in this order: an explicit id, a generated integer for IntIdStores, then
        /// the title. Otherwise it throws. The record is deep-cloned, so the caller's token is not
        /// changed by the fields added here.
        /// </summary>
        private static JToken Save(string store, JToken recordToken)
        {
            if (recordToken == null || recordToken.Type != JTokenType.Object)
            {
                throw new ArgumentException("无效的记录数据");
            }

            var record = (JObject)recordToken.DeepClone();
            BsonValue idValue;
            // Example: {"id":null,"title":"A"} saved to markdown is stored under _id "A"; the same
            // record saved to history gets a new integer id.
            if (record["id"] != null && record["id"].Type != JTokenType.Null)
            {
                idValue = ToBson(record["id"]);
            }
            else if (IntIdStores.Contains(store, StringComparer.Ordinal))
            {
                var nextId = NextIntId(store);
                // The generated id is written back into the record, so both the stored JSON and
                // the returned record carry it.
                record["id"] = nextId;
                idValue = new BsonValue(nextId);
            }
            else if (record["title"] != null)
            {
                idValue = ToBson(record["title"]);
            }
            else
            {
                throw new ArgumentException("记录缺少主键（id/title）");
            }

            if (string.Equals(store, PreviewTempStore, StringComparison.Ordinal))
            {
                // Overwritten on every save, so saving a preview again restarts its five-hour
                // lifetime.
                record["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + PreviewTempTtl;
            }

            if (string.Equals(store, HistoryStore, StringComparison.Ordinal))
            {
                // Uses addtime if it is positive, otherwise savedAt, otherwise now. A snapshot
                // from SnapshotHistory therefore takes its addtime from the old record's
                // updateTime.
                var historyAddTime = ReadHistoryAddTime(record);
                if (historyAddTime <= 0)
                {
                    historyAddTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                record[HistoryAddTimeField] = new JValue(historyAddTime);
            }

            // The data field is the source of truth for every read. The extra fields below are
            // copies used for indexes and queries.
            var doc = new BsonDocument { ["_id"] = idValue, ["data"] = record.ToString(Formatting.None) };
            if (string.Equals(store, HistoryStore, StringComparison.Ordinal))
            {
                // A record without articleId is indexed under an empty string.
                doc["articleId"] = new BsonValue(ExtractArticleId(record) ?? string.Empty);
                doc[HistoryAddTimeField] = new BsonValue(ReadLongFromToken(record[HistoryAddTimeField]));
            }
            if (string.Equals(store, ArticlesStore, StringComparison.Ordinal))
            {
                // A missing menuId is stored as 0, which GetArticleStats counts under the "0"
                // bucket.
                doc["menuId"] = record["menuId"] == null || record["menuId"].Type == JTokenType.Null
                    ? new BsonValue(0)
                    : ToBson(record["menuId"]);
                doc["title"] = new BsonValue(record["title"] == null ? string.Empty : record["title"].ToString());
                // GetArticleStats only counts sortOrder values stored as Int32 when it computes
                // maxSortOrder.
                doc["sortOrder"] = record["sortOrder"] == null || record["sortOrder"].Type == JTokenType.Null
                    ? new BsonValue(0)
                    : ToBson(record["sortOrder"]);
            }
            if (string.Equals(store, TraceLogStore, StringComparison.Ordinal))
            {
                doc["articleId"] = new BsonValue(ExtractArticleId(record) ?? string.Empty);
                doc["date"] = new BsonValue(record["date"] == null ? string.Empty : record["date"].ToString());
            }
            // The snapshot must be taken before the upsert below, while the previous version is
            // still in the collection.
            if (ContentStores.Contains(store, StringComparer.Ordinal))
            {
                SnapshotHistory(store, idValue, record);
            }

            Database.GetCollection(store).Upsert(doc);
            return record;
        }

        /// <summary>
        /// Writes the previous content to history only when an earlier record exists, its content
        /// is not empty, and the content differs from the new one. A first save, or a save with
        /// unchanged content, creates no history. The article id comes from the new record, then
        /// the old one, then a lookup by title and type.
        /// </summary>
        private static void SnapshotHistory(string store, BsonValue key, JObject newRecord)
        {
            var existing = Database.GetCollection(store).FindById(key);
            if (existing == null || !existing.ContainsKey("data"))
            {
                return;
            }

            var oldJson = existing["data"].AsString;
            if (string.IsNullOrEmpty(oldJson))
            {
                return;
            }

            var old = JObject.Parse(oldJson);
            // Content that is a string of only whitespace counts as empty, so it is never
            // snapshotted.
            if (IsEmptyContent(old["content"]) || ContentEquals(old["content"], newRecord["content"]))
            {
                return;
            }

            var titleToken = old["title"] ?? newRecord["title"];
            var title = titleToken == null ? string.Empty : titleToken.ToString();
            var articleId = ExtractArticleId(newRecord) ?? ExtractArticleId(old) ?? ResolveArticleId(store, title) ?? string.Empty;
            // savedAt is taken from the old record's updateTime, falling back to now. Save then
            // copies it into addtime, and cleanup spaces entries by that value.
            var history = new JObject
            {
                ["kind"] = store,
                ["articleId"] = articleId,
                ["title"] = titleToken == null ? (JToken)new JValue(string.Empty) : titleToken.DeepClone(),
                ["content"] = old["content"].DeepClone(),
                ["savedAt"] = old["updateTime"] == null || old["updateTime"].Type == JTokenType.Null
                    ? (JToken)new JValue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                    : old["updateTime"].DeepClone()
            };
            // The snapshot has no id, so Save gives it the next integer id. History is not a
            // content store, so this save does not snapshot again.
            Save(HistoryStore, history);
        }

        /// <summary>
        /// Content is stripped from each entry to keep the list small; GetHistoryContent returns a
        /// full entry by id.
        /// </summary>
        private static JArray GetHistoryByArticle(string articleId)
        {
            var collection = Database.GetCollection(HistoryStore);
            var docs = string.IsNullOrEmpty(articleId)
                ? collection.FindAll()
                : collection.Find(Query.EQ("articleId", new BsonValue(articleId)));
            var result = new JArray();
            foreach (var doc in docs)
            {
                var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                if (!string.IsNullOrEmpty(data))
                {
                    // Data that is not a JSON object makes this cast throw, and the whole call
                    // then returns an error envelope.
                    var meta = (JObject)JToken.Parse(data);
                    meta.Remove("content");
                    result.Add(meta);
                }
            }
            return result;
        }

        private static JToken GetHistoryContent(JToken idToken)
        {
            if (idToken == null || idToken.Type == JTokenType.Null)
            {
                return null;
            }

            var doc = Database.GetCollection(HistoryStore).FindById(ToBson(idToken));
            var data = doc != null && doc.ContainsKey("data") ? doc["data"].AsString : null;
            return string.IsNullOrEmpty(data) ? null : JToken.Parse(data);
        }

        /// <summary>
        /// Runs at most once per process. The flag is set before the work starts, so a failed run
        /// is not retried until the next launch.
        /// </summary>
        public static void RunHistoryCleanup()
        {
            if (_historyCleanupDone)
            {
                return;
            }

            _historyCleanupDone = true;
            try
            {
                CleanupHistory();
            }
            catch
            {
                // 历史记录压缩属于后台维护动作，失败时忽略。
            }
        }

        /// <summary>
        /// A run with a valid cursor only loads entries whose addtime is after the previous run's
        /// time. A run without one loads every entry. Entries are grouped per article and thinned
        /// with the age-based spacing, and the newest entry in each group is always kept. The run
        /// ends by writing the cursor, the version and a deleted count.
        /// </summary>
        private static void CleanupHistory()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var historyCollection = Database.GetCollection(HistoryStore);
            var cleanupCollection = Database.GetCollection(HistoryCleanupStore);
            var lastAddTime = -1L;
            var cleanupDocument = cleanupCollection.FindById(new BsonValue(HistoryCleanupDocumentId));
            if (cleanupDocument != null
                && cleanupDocument.ContainsKey("lastAddTime")
                && cleanupDocument.ContainsKey("version")
                && ReadBsonLong(cleanupDocument["version"]) == HistoryCleanupVersion)
            {
                lastAddTime = ReadBsonLong(cleanupDocument["lastAddTime"]);
            }

            var docs = lastAddTime < 0
                ? historyCollection.FindAll()
                : historyCollection.Find(Query.GT(HistoryAddTimeField, new BsonValue(lastAddTime)));
            var grouped = new Dictionary<string, List<HistoryCleanupItem>>(StringComparer.Ordinal);

            foreach (var doc in docs)
            {
                if (doc == null || !doc.ContainsKey("_id"))
                {
                    continue;
                }

                JObject record = null;
                if (doc.ContainsKey("data"))
                {
                    try
                    {
                        var data = doc["data"].AsString;
                        if (!string.IsNullOrEmpty(data))
                        {
                            record = JObject.Parse(data);
                        }
                    }
                    catch
                    {
                        record = null;
                    }
                }

                // Entries without a positive addtime are never grouped, so cleanup never deletes
                // them.
                var addTime = doc.ContainsKey(HistoryAddTimeField) ? ReadBsonLong(doc[HistoryAddTimeField]) : 0L;
                if (addTime <= 0)
                {
                    continue;
                }

                var articleId = doc.ContainsKey("articleId") ? SafeBsonString(doc["articleId"]) : string.Empty;
                if (string.IsNullOrEmpty(articleId) && record != null)
                {
                    articleId = ExtractArticleId(record) ?? string.Empty;
                }

                string groupKey;
                if (!string.IsNullOrEmpty(articleId))
                {
                    groupKey = "a:" + articleId;
                }
                else if (record != null)
                {
                    groupKey = "m:" + (record["kind"] == null ? string.Empty : record["kind"].ToString())
                        + "\u0001" + (record["title"] == null ? string.Empty : record["title"].ToString());
                }
                else
                {
                    groupKey = "i:" + doc["_id"].ToString();
                }

                var item = new HistoryCleanupItem
                {
                    Id = doc["_id"],
                    AddTime = addTime,
                    ArticleId = articleId
                };
                List<HistoryCleanupItem> items;
                if (!grouped.TryGetValue(groupKey, out items))
                {
                    items = new List<HistoryCleanupItem>();
                    grouped[groupKey] = items;
                }
                items.Add(item);
            }

            var keepIds = new List<BsonValue>();
            var deletedCount = 0;
            foreach (var items in grouped.Values)
            {
                // Sorted oldest first, so the greedy pass below spaces each entry against the
                // previously kept one.
                items.Sort((left, right) => left.AddTime.CompareTo(right.AddTime));
                HistoryCleanupItem anchor = null;
                // In incremental runs, the newest older entry of the same article serves as the
                // starting point, so new entries are spaced against what is already kept.
                if (lastAddTime >= 0 && !string.IsNullOrEmpty(items[0].ArticleId))
                {
                    anchor = FindHistoryAnchor(historyCollection, items[0].ArticleId, lastAddTime);
                }

                long? lastKept = anchor != null ? (long?)anchor.AddTime : null;
                var keepSet = new List<HistoryCleanupItem>();
                // Example with recent entries at minutes 0, 3, 6 and 12 and no anchor: 0 is kept;
                // 3 is skipped because 3 is less than 5; 6 is kept because 6 minus 0 is at least
                // 5; 12 is kept.
                foreach (var item in items)
                {
                    if (lastKept.HasValue && item.AddTime - lastKept.Value < HistoryRetentionInterval(now, item.AddTime))
                    {
                        continue;
                    }
                    keepSet.Add(item);
                    lastKept = item.AddTime;
                }

                // If the newest entry was skipped, it replaces the last kept one. Example with
                // entries at 0, 6 and 8: 0 and 6 are kept and 8 is skipped, so 6 is dropped and
                // the result is 0 and 8. With nothing kept, a too-close anchor is deleted instead.
                var last = items[items.Count - 1];
                if (keepSet.Count == 0 || !ReferenceEquals(keepSet[keepSet.Count - 1], last))
                {
                    var lastInterval = HistoryRetentionInterval(now, last.AddTime);
                    if (lastKept.HasValue && last.AddTime - lastKept.Value < lastInterval)
                    {
                        if (keepSet.Count > 0)
                        {
                            keepSet.RemoveAt(keepSet.Count - 1);
                        }
                        else if (anchor != null)
                        {
                            historyCollection.Delete(anchor.Id);
                            deletedCount++;
                        }
                    }
                    keepSet.Add(last);
                }

                // Every loaded entry that did not survive in keepSet is deleted, and each deletion
                // is counted.
                var keepSetMembers = new HashSet<HistoryCleanupItem>(keepSet);
                foreach (var item in items)
                {
                    if (!keepSetMembers.Contains(item))
                    {
                        historyCollection.Delete(item.Id);
                        deletedCount++;
                    }
                }
            }

            // The cursor is set to the run's start time, so the next run only loads entries whose
            // addtime is later than that.
            cleanupCollection.Upsert(new BsonDocument
            {
                ["_id"] = new BsonValue(HistoryCleanupDocumentId),
                ["lastAddTime"] = new BsonValue(now),
                ["version"] = new BsonValue(HistoryCleanupVersion),
                ["updatedAt"] = new BsonValue(now),
                ["deletedCount"] = new BsonValue(deletedCount)
            });
        }

        /// <summary>
        /// Example: an entry 3 days old falls past the 2-day band but within 30 days, so it gets
        /// the 10-minute spacing.
        /// </summary>
        private static long HistoryRetentionInterval(long now, long addTime)
        {
            var age = now - addTime;
            if (age <= HistoryRecentAge)
            {
                return HistoryRecentInterval;
            }
            return age <= HistoryMediumAge ? HistoryMediumInterval : HistoryOldInterval;
        }

        /// <summary>
        /// Returns the entry of the given article with the largest addtime strictly below the
        /// cursor, or null. The query uses at-or-below, and the check inside the loop drops entries
        /// exactly at the cursor.
        /// </summary>
        private static HistoryCleanupItem FindHistoryAnchor(
            ILiteCollection<BsonDocument> collection,
            string articleId,
            long cursor)
        {
            var expr = Query.And(
                Query.EQ("articleId", new BsonValue(articleId)),
                Query.LTE(HistoryAddTimeField, new BsonValue(cursor)));
            HistoryCleanupItem best = null;
            foreach (var doc in collection.Find(expr))
            {
                if (!doc.ContainsKey(HistoryAddTimeField))
                {
                    continue;
                }
                var addTime = ReadBsonLong(doc[HistoryAddTimeField]);
                if (addTime >= cursor)
                {
                    continue;
                }
                if (best == null || addTime > best.AddTime)
                {
                    best = new HistoryCleanupItem
                    {
                        Id = doc["_id"],
                        AddTime = addTime,
                        ArticleId = articleId
                    };
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers addtime and falls back to savedAt; the caller replaces a non-positive result
        /// with now.
        /// </summary>
        private static long ReadHistoryAddTime(JObject record)
        {
            var addTime = ReadLongFromToken(record[HistoryAddTimeField]);
            if (addTime > 0)
            {
                return addTime;
            }
            return ReadLongFromToken(record["savedAt"]);
        }

        /// <summary>
        /// Integers are read directly, floats are truncated, and other tokens are parsed as text,
        /// giving 0 on failure. Example: the string "1700" gives 1700, while "12.5" as text gives
        /// 0.
        /// </summary>
        private static long ReadLongFromToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return 0;
            }
            if (token.Type == JTokenType.Integer)
            {
                return token.Value<long>();
            }
            if (token.Type == JTokenType.Float)
            {
                return (long)token.Value<double>();
            }
            long parsed;
            return long.TryParse(token.ToString(), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Reads a BSON integer or double as long; other values are parsed from their text and give
        /// 0 when that fails.
        /// </summary>
        private static long ReadBsonLong(BsonValue value)
        {
            if (value == null || value.IsNull)
            {
                return 0;
            }
            if (value.IsInt64)
            {
                return value.AsInt64;
            }
            if (value.IsInt32)
            {
                return value.AsInt32;
            }
            if (value.IsDouble)
            {
                return (long)value.AsDouble;
            }
            long parsed;
            return long.TryParse(value.ToString(), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Gives an empty string for null and the text form for non-string values.
        /// </summary>
        private static string SafeBsonString(BsonValue value)
        {
            if (value == null || value.IsNull)
            {
                return string.Empty;
            }
            return value.IsString ? value.AsString : value.ToString();
        }

        /// <summary>
        /// Filter priority: an exact title; otherwise the menuIds array; otherwise a single menuId;
        /// otherwise all articles. A keyword is then applied on top of the menu or all-articles
        /// result.
        /// </summary>
        private static JArray GetArticles(JObject payload)
        {
            var collection = Database.GetCollection(ArticlesStore);
            IEnumerable<BsonDocument> docs;
            // 按标题精确查询
            var titleToken = payload["title"];
            if (titleToken != null && titleToken.Type != JTokenType.Null)
            {
                docs = collection.Find(Query.EQ("title", new BsonValue(titleToken.ToString())));
            }
            else
            {
                var menuIds = ReadValueList(payload["menuIds"]);
                if (menuIds.Count == 0 && payload["menuId"] != null && payload["menuId"].Type != JTokenType.Null)
                {
                    menuIds.Add(ToBson(payload["menuId"]));
                }

                // Query.In matches any of the ids, compared with the types ToBson produced.
                docs = menuIds.Count > 0 ? collection.Find(Query.In("menuId", new BsonArray(menuIds))) : collection.FindAll();
                var keyword = payload["keyword"] == null ? string.Empty : payload["keyword"].ToString().Trim();
                if (keyword.Length > 0)
                {
                    // The set of matches is built once, before the lazy Where filter runs during
                    // the loop below.
                    var matched = SearchMatchedTitles(keyword);
                    docs = docs.Where(doc =>
                    {
                        var title = ExtractArticleTitle(doc);
                        return title != null && matched.Contains(title);
                    });
                }
            }

            var result = new JArray();
            foreach (var doc in docs)
            {
                var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                if (!string.IsNullOrEmpty(data))
                {
                    result.Add(JToken.Parse(data));
                }
            }

            return result;
        }

        /// <summary>
        /// maxSortOrder covers every article, whatever the keyword, while total and byMenu count
        /// only keyword matches. maxSortOrder is -1 when no article has an Int32 sortOrder.
        /// </summary>
        private static JObject GetArticleStats(JObject payload)
        {
            var keyword = payload["keyword"] == null ? string.Empty : payload["keyword"].ToString().Trim();
            var matched = keyword.Length > 0 ? SearchMatchedTitles(keyword) : null;
            var byMenu = new JObject();
            var total = 0;
            var maxSortOrder = -1;
            foreach (var doc in Database.GetCollection(ArticlesStore).FindAll())
            {
                if (doc.ContainsKey("sortOrder") && doc["sortOrder"].IsInt32 && doc["sortOrder"].AsInt32 > maxSortOrder)
                {
                    maxSortOrder = doc["sortOrder"].AsInt32;
                }
                if (matched != null)
                {
                    var title = ExtractArticleTitle(doc);
                    if (title == null || !matched.Contains(title))
                    {
                        continue;
                    }
                }
                total++;
                // Bucket keys are the text form of the stored menuId; documents without one count
                // under "0".
                var key = doc.ContainsKey("menuId") ? doc["menuId"].ToString() : "0";
                byMenu[key] = (byMenu[key] == null ? 0 : byMenu[key].Value<int>()) + 1;
            }
            return new JObject { ["total"] = total, ["maxSortOrder"] = maxSortOrder, ["byMenu"] = byMenu };
        }

        /// <summary>
        /// Returns every recycle-bin entry with its content removed; GetRecycleBinItem returns a
        /// full entry.
        /// </summary>
        private static JArray GetRecycleBin()
        {
            var result = new JArray();
            foreach (var doc in Database.GetCollection(RecycleBinStore).FindAll())
            {
                var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                if (string.IsNullOrEmpty(data))
                {
                    continue;
                }
                var item = (JObject)JToken.Parse(data);
                item.Remove("content");
                result.Add(item);
            }
            return result;
        }

        private static JToken GetRecycleBinItem(JToken idToken)
        {
            if (idToken == null || idToken.Type == JTokenType.Null)
            {
                return null;
            }
            var doc = Database.GetCollection(RecycleBinStore).FindById(ToBson(idToken));
            var data = doc != null && doc.ContainsKey("data") ? doc["data"].AsString : null;
            return string.IsNullOrEmpty(data) ? null : JToken.Parse(data);
        }

        /// <summary>
        /// Anything that is not a JSON array gives an empty list, which GetArticles treats as "no
        /// menuIds filter".
        /// </summary>
        private static List<BsonValue> ReadValueList(JToken token)
        {
            var list = new List<BsonValue>();
            var arr = token as JArray;
            if (arr != null)
            {
                foreach (var item in arr)
                {
                    list.Add(ToBson(item));
                }
            }
            return list;
        }

        /// <summary>
        /// Prefers the indexed title field and falls back to parsing the data JSON; a parse failure
        /// gives null.
        /// </summary>
        private static string ExtractArticleTitle(BsonDocument doc)
        {
            if (doc.ContainsKey("title"))
            {
                var t = doc["title"].AsString;
                if (!string.IsNullOrEmpty(t))
                {
                    return t;
                }
            }
            if (doc.ContainsKey("data"))
            {
                try
                {
                    return JObject.Parse(doc["data"].AsString)?["title"]?.ToString();
                }
                catch { /* ignore */ }
            }
            return null;
        }

        /// <summary>
        /// Filter priority: articleId, then date, then all entries. Empty strings count as absent.
        /// </summary>
        private static JArray GetTraceLogs(JObject payload)
        {
            var collection = Database.GetCollection(TraceLogStore);
            IEnumerable<BsonDocument> docs;
            if (payload["articleId"] != null && payload["articleId"].Type != JTokenType.Null
                && payload["articleId"].ToString().Length > 0)
            {
                docs = collection.Find(Query.EQ("articleId", new BsonValue(payload["articleId"].ToString())));
            }
            else if (payload["date"] != null && payload["date"].Type != JTokenType.Null
                && payload["date"].ToString().Length > 0)
            {
                docs = collection.Find(Query.EQ("date", new BsonValue(payload["date"].ToString())));
            }
            else
            {
                docs = collection.FindAll();
            }

            var result = new JArray();
            foreach (var doc in docs)
            {
                var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                if (!string.IsNullOrEmpty(data))
                {
                    result.Add(JToken.Parse(data));
                }
            }

            return result;
        }

        /// <summary>
        /// Collects article titles that contain the keyword, ignoring case. It also adds the _id of
        /// each content document whose raw data JSON contains the keyword; that _id is the title
        /// when the record was saved without an id. The match runs on raw JSON text, so field names
        /// and escaped characters can match too.
        /// </summary>
        private static HashSet<string> SearchMatchedTitles(string keyword)
        {
            var matched = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return matched;
            }

            foreach (var doc in Database.GetCollection(ArticlesStore).FindAll())
            {
                var title = ExtractArticleTitle(doc);
                if (!string.IsNullOrEmpty(title) && title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matched.Add(title);
                }
            }

            foreach (var store in ContentStores)
            {
                if (string.Equals(store, "sketch", StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (var doc in Database.GetCollection(store).FindAll())
                {
                    var data = doc.ContainsKey("data") ? doc["data"].AsString : null;
                    if (!string.IsNullOrEmpty(data) && data.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matched.Add(doc["_id"].AsString);
                    }
                }
            }

            return matched;
        }

        /// <summary>
        /// Returns the matched strings in HashSet order, so the order is not defined.
        /// </summary>
        private static JArray SearchArticles(string keyword)
        {
            var matched = SearchMatchedTitles(keyword);
            var result = new JArray();
            foreach (var title in matched)
            {
                result.Add(title);
            }
            return result;
        }

        /// <summary>
        /// Returns null when the record is missing, when articleId is absent or null, or when it is
        /// an empty string.
        /// </summary>
        private static string ExtractArticleId(JObject record)
        {
            if (record == null)
            {
                return null;
            }

            var token = record["articleId"];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            var value = token.ToString();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // 按旧内容里的标题与类型反查所属文章
        private static string ResolveArticleId(string store, string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }

            string type;
            // Stores not listed in StoreArticleTypes cannot be mapped to an article type, so no
            // lookup happens.
            if (!StoreArticleTypes.TryGetValue(store, out type))
            {
                return null;
            }

            // A linear scan over all articles; the first article whose title and type both match
            // wins, and unparsable documents are skipped.
            foreach (var doc in Database.GetCollection(ArticlesStore).FindAll())
            {
                if (doc == null || !doc.ContainsKey("data"))
                {
                    continue;
                }

                JObject article;
                try
                {
                    article = JObject.Parse(doc["data"].AsString);
                }
                catch
                {
                    continue;
                }

                if (article["title"] != null
                    && article["title"].Value<string>() == title
                    && article["type"] != null
                    && article["type"].Value<string>() == type)
                {
                    return article["id"] == null ? null : article["id"].ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Only null and blank strings count as empty; an empty object or array counts as content.
        /// </summary>
        private static bool IsEmptyContent(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return true;
            }
            return token.Type == JTokenType.String && string.IsNullOrWhiteSpace(token.Value<string>());
        }

        /// <summary>
        /// Compares structure and value, so the number 1 and the string "1" are not equal.
        /// </summary>
        private static bool ContentEquals(JToken left, JToken right)
        {
            if (left == null || left.Type == JTokenType.Null)
            {
                return right == null || right.Type == JTokenType.Null;
            }
            if (right == null || right.Type == JTokenType.Null)
            {
                return false;
            }
            return JToken.DeepEquals(left, right);
        }

        /// <summary>
        /// A null key does nothing; deleting an id that does not exist raises no error.
        /// </summary>
        private static void Delete(string store, JToken key)
        {
            if (key == null || key.Type == JTokenType.Null)
            {
                return;
            }
            Database.GetCollection(store).Delete(ToBson(key));
        }

        /// <summary>
        /// Scans every _id, ignores ids that are not integers, and clamps Int64 ids to
        /// int.MaxValue. Example: ids 1, 2 and 7 give 8; an empty store gives 1.
        /// </summary>
        private static int NextIntId(string store)
        {
            var max = 0;
            foreach (var doc in Database.GetCollection(store).FindAll())
            {
                var value = doc["_id"];
                if (value.IsInt32)
                {
                    max = Math.Max(max, value.AsInt32);
                }
                else if (value.IsInt64)
                {
                    max = Math.Max(max, (int)Math.Min(int.MaxValue, value.AsInt64));
                }
            }
            return max + 1;
        }

        /// <summary>
        /// preview_temp is not in AllStores, so it is not exported; history is skipped explicitly.
        /// </summary>
        private static JObject ExportAll()
        {
            var data = new JObject();
            foreach (var store in AllStores)
            {
                if (string.Equals(store, HistoryStore, StringComparison.Ordinal))
                {
                    continue; // 更改记录不参与备份
                }
                data[store] = GetAll(store);
            }

            return new JObject
            {
                ["app"] = "bratezo",
                ["version"] = 1,
                ["exportedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["data"] = data
            };
        }

        private static void ImportAll(JToken dataToken)
        {
            var data = dataToken as JObject;
            if (data == null)
            {
                throw new ArgumentException("无效的备份数据");
            }

            // Every store is emptied before its records are reloaded, including stores missing
            // from the backup, so a partial backup clears the rest. History is cleared but never
            // restored, because ExportAll leaves it out. A record that Save refuses rolls the whole
            // import back, so the stores are left as they were.
            Database.BeginTrans();
            try
            {
                foreach (var store in AllStores)
                {
                    var collection = Database.GetCollection(store);
                    collection.DeleteAll();
                    if (string.Equals(store, HistoryStore, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var records = data[store] as JArray;
                    if (records == null)
                    {
                        continue;
                    }
                    // Entries in a store's array that are not JSON objects are skipped.
                    foreach (var item in records.OfType<JObject>())
                    {
                        // Each store was just emptied, so content saves find no earlier record and
                        // create no history. Id and field derivation runs again just as for a
                        // normal save.
                        Save(store, item);
                    }
                }
                // Removing the cleanup state forces the next cleanup run to scan all history.
                Database.GetCollection(HistoryCleanupStore).Delete(new BsonValue(HistoryCleanupDocumentId));
                Database.Commit();
            }
            catch
            {
                Database.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Integers are clamped to Int32, while floats and booleans keep their types. Everything
        /// else, including strings and nested tokens, becomes its text form. Example: 3000000000
        /// becomes 2147483647.
        /// </summary>
        private static BsonValue ToBson(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return BsonValue.Null;
            }

            switch (token.Type)
            {
                case JTokenType.Integer:
                    return new BsonValue(ToInt(token.Value<long>()));
                case JTokenType.Float:
                    return new BsonValue(token.Value<double>());
                case JTokenType.Boolean:
                    return new BsonValue(token.Value<bool>());
                default:
                    return new BsonValue(token.ToString());
            }
        }

        private static int ToInt(long value)
        {
            if (value > int.MaxValue)
            {
                return int.MaxValue;
            }
            if (value < int.MinValue)
            {
                return int.MinValue;
            }
            return (int)value;
        }

        /// <summary>
        /// A JToken is placed in the envelope as it is; other objects are serialised with
        /// JToken.FromObject, and null becomes a JSON null.
        /// </summary>
        private static string Ok(object data)
        {
            JToken token;
            if (data == null)
            {
                token = JValue.CreateNull();
            }
            else if (data is JToken jt)
            {
                token = jt;
            }
            else
            {
                token = JToken.FromObject(data);
            }
            return new JObject { ["ok"] = true, ["data"] = token }.ToString(Formatting.None);
        }

        private static string Fail(string message)
        {
            // A null message is replaced by a generic failure text.
            return new JObject { ["ok"] = false, ["error"] = message ?? "本地数据库操作失败" }.ToString(Formatting.None);
        }

        /// <summary>
        /// Items are compared by reference, both in the keepSet HashSet and in the ReferenceEquals
        /// check on the newest entry.
        /// </summary>
        private sealed class HistoryCleanupItem
        {
            public BsonValue Id;
            public long AddTime;
            public string ArticleId;
        }
    }
}
