using System;
using System.IO;
using System.Linq;
using LiteDB;
using Newtonsoft.Json.Linq;
using SaaS.BrateZo.WinLocal.Domain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaaS.BrateZo.WinLocal.Tests
{
    /// <summary>
    /// The database handle is static and its file sits in the program folder, so every test
    /// starts from an empty file and the tests run one at a time.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected DatabaseTest()
        {
            // Shutdown comes before the delete so the open handle does not keep the file.
            NoteBridge.Shutdown();
            // File.Delete does not throw when the file is missing, so the very first test also
            // starts cleanly.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "biji.db"));
        }

        public void Dispose()
        {
            NoteBridge.Shutdown();
        }

        protected static JObject Call(string action, object payload)
        {
            return Call(action, JObject.FromObject(payload).ToString());
        }

        protected static JObject Call(string action, string payloadJson)
        {
            // Result blocks until the async call completes. The reply is a JSON string carrying
            // ok, and either error or data.
            return JObject.Parse(new NoteBridge().CallAsync(action, payloadJson).Result);
        }

        /// <summary>Calls an action that must succeed and returns its data.</summary>
        protected static JToken Data(string action, object payload)
        {
            var result = Call(action, payload);
            // On failure, the bridge's error text becomes the assertion message.
            Assert.True(result.Value<bool>("ok"), result.Value<string>("error"));
            return result["data"];
        }

        protected static JToken Put(string store, object record)
        {
            // A put payload always has the shape {store, record}.
            return Data("put", new { store, record });
        }

        protected static long Now()
        {
            // Milliseconds since the epoch, the unit that expiresAt and addtime are compared in.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    public class NoteBridgeTests : DatabaseTest
    {
        [Fact]
        public void PutRecordComesBackFromGet()
        {
            Put("markdown", new { id = "a1", title = "笔记", content = "正文" });

            var got = Data("get", new { store = "markdown", key = "a1" });
            Assert.Equal("正文", got.Value<string>("content"));
        }

        [Fact]
        public void RecordsAreKeyedByIdThenNextIntegerThenTitle()
        {
            Put("menus", new { id = 7, name = "甲" });
            // With id 7 already stored, a menu put without an id gets 8, the next integer after
            // the existing key.
            Assert.Equal(8, Put("menus", new { name = "乙" }).Value<int>("id"));
            Put("trace_log", new { date = "d" });
            // An empty trace_log store gives its first keyless record the id 1.
            Assert.Equal(1, Data("get", new { store = "trace_log", key = 1 }).Value<int>("id"));
            // In the code store, a record without an id is keyed by its title.
            Data("add", new { store = "code", record = new { title = "标题", content = "x" } });
            Assert.Equal("x", Data("get", new { store = "code", key = "标题" }).Value<string>("content"));

            Assert.Equal(2, ((JArray)Data("getall", new { store = "menus" })).Count);
            Data("delete", new { store = "menus", key = 7 });
            // A missing key still comes back ok, with data null.
            Assert.Equal(JTokenType.Null, Data("get", new { store = "menus", key = 7 }).Type);
            Assert.Single((JArray)Data("getall", new { store = "menus" }));
            Data("clear", new { store = "menus" });
            Assert.Empty((JArray)Data("getall", new { store = "menus" }));
        }

        [Theory]
        [InlineData("put", "{\"store\":\"markdown\",\"record\":{\"content\":\"x\"}}", "主键")]
        [InlineData("put", "{\"store\":\"nope\",\"record\":{\"id\":1}}", "无效的数据表")]
        [InlineData("rename", "{}", "未知操作")]
        [InlineData("get", "{not json", "")]
        public void BadRequestsComeBackAsNotOk(string action, string payloadJson, string error)
        {
            var result = Call(action, payloadJson);
            Assert.False(result.Value<bool>("ok"));
            // The unparsable payload case passes an empty expected text, which Contains always
            // matches, so for that case only the non-empty check below has force.
            Assert.Contains(error, result.Value<string>("error"));
            Assert.NotEmpty(result.Value<string>("error"));
        }

        [Theory]
        [InlineData("get")]
        [InlineData("getall")]
        public void PreviewCacheExpiresAfterFiveHoursAndDropsBadRecords(string action)
        {
            var saved = Put("preview_temp", new { id = "p1" }).Value<long>("expiresAt");
            // The put stamps expiresAt five hours ahead: 5 × 3600 × 1000 = 18,000,000 ms. The
            // range allows up to a minute between the put and this Now call.
            Assert.InRange(saved - Now(), 5 * 3600 * 1000L - 60000, 5 * 3600 * 1000L);

            // Records are written raw here as a string key plus their JSON text in a data field,
            // bypassing the bridge's own checks.
            var previews = DbContext.GetDb().GetCollection("preview_temp");
            // Expired one second ago, unparsable, and without expiresAt: only the last of the
            // three must survive.
            previews.Insert(new BsonDocument { ["_id"] = "old", ["data"] = "{\"id\":\"old\",\"expiresAt\":" + (Now() - 1000) + "}" });
            previews.Insert(new BsonDocument { ["_id"] = "bad", ["data"] = "{not json" });
            previews.Insert(new BsonDocument { ["_id"] = "keep", ["data"] = "{\"id\":\"keep\"}" });

            Data(action, new { store = "preview_temp", key = "p1" });
            // A single get or getall on one key purges expired and unreadable records from the
            // whole store. The survivors are keep and the fresh p1.
            Assert.Equal(new[] { "keep", "p1" }, previews.FindAll().Select(d => d["_id"].AsString).OrderBy(s => s));
        }

        [Fact]
        public void ChangedContentKeepsTheOldContentAsAVersion()
        {
            Put("markdown", new { id = "m1", articleId = "A", title = "T", content = "" });
            Put("markdown", new { id = "m1", articleId = "A", title = "T", content = "一" });
            Put("markdown", new { id = "m1", articleId = "A", title = "T", content = "一" });
            // Going from empty to 一 and then saving 一 again leaves no version, since an empty old
            // content and an unchanged one are both dropped.
            Assert.Empty((JArray)Data("gethistory", new { articleId = "A" }));

            // Replacing 一 by 二 keeps 一 as one version for A, and the rich_text change keeps 甲 for
            // B, so the unfiltered history holds two.
            Put("markdown", new { id = "m1", articleId = "A", title = "T", content = "二" });
            Put("rich_text", new { id = "r1", articleId = "B", content = "甲" });
            Put("rich_text", new { id = "r1", articleId = "B", content = "乙" });

            Assert.Equal(2, ((JArray)Data("gethistory", new { })).Count);
            var version = Assert.Single((JArray)Data("gethistory", new { articleId = "A" }));
            // The history list leaves content out, and gethistorycontent with the version's
            // integer id returns the whole record.
            Assert.Null(version["content"]);
            Assert.Equal("markdown", version.Value<string>("kind"));
            var whole = Data("gethistorycontent", new { id = version.Value<int>("id") });
            Assert.Equal("一", whole.Value<string>("content"));
        }

        [Theory]
        [InlineData("new", "old", "new")]
        [InlineData(null, "old", "old")]
        [InlineData(null, null, "art")]
        public void VersionArticleIdComesFromNewThenOldThenSameTitleArticle(string newId, string oldId, string expected)
        {
            Put("articles", new { id = "other", title = "T", type = "rich" });
            Put("articles", new { id = "art", title = "T", type = "markdown" });
            Put("markdown", new { id = "m1", articleId = oldId, title = "T", content = "一" });
            // When neither save carries an articleId, both articles are titled T and the expected
            // one is art, whose type matches the markdown store being written.
            Put("markdown", new { id = "m1", articleId = newId, title = "T", content = "二" });

            var version = Assert.Single((JArray)Data("gethistory", new { }));
            Assert.Equal(expected, version.Value<string>("articleId"));
        }

        [Fact]
        public void HistoryCleanupThinsCloseVersionsByAgeAndKeepsTheNewest()
        {
            const long minute = 60 * 1000;
            var now = Now();
            // Minutes before now; the second group is forty days old, apart from its newest entry.
            var recent = new[] { now - 20 * minute, now - 18 * minute, now - 10 * minute, now - 9 * minute };
            var old = new[] { now - 40 * 24 * 60 * minute, now - 40 * 24 * 60 * minute + 30 * minute, now - 40 * 24 * 60 * minute + 70 * minute, now - minute };
            foreach (var addtime in recent)
            {
                Put("history", new { articleId = "recent", addtime, content = "x" });
            }
            foreach (var addtime in old)
            {
                Put("history", new { articleId = "old", addtime, content = "x" });
            }

            // Runs synchronously here; MainWindow starts it on a background task.
            NoteBridge.RunHistoryCleanup();

            // In the recent group, the versions 18 and 10 minutes old go, while the oldest and the
            // newest (9 minutes old) stay. In the old group, the version 30 minutes after the
            // first goes, the one 70 minutes after stays, and the newest, one minute old, stays.
            Assert.Equal(new[] { recent[0], recent[3] }, AddTimes("recent"));
            Assert.Equal(new[] { old[0], old[2], old[3] }, AddTimes("old"));
        }

        private static long[] AddTimes(string articleId)
        {
            // Sorted ascending so the assertions do not depend on the order gethistory returns.
            return ((JArray)Data("gethistory", new { articleId })).Select(v => v.Value<long>("addtime")).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void ArticlesAreFoundByTitleMenuAndKeyword()
        {
            Put("articles", new { id = "1", title = "Alpha", type = "markdown", menuId = 1, sortOrder = 3 });
            Put("articles", new { id = "2", title = "Beta", type = "sketch", menuId = 2, sortOrder = 7 });
            Put("articles", new { id = "3", title = "Gamma", type = "markdown", menuId = 2, sortOrder = 1 });
            Put("markdown", new { title = "Gamma", content = "a needle here" });
            Put("sketch", new { title = "Beta", content = "needle" });

            Assert.Equal(new[] { "2" }, Ids(Data("getarticles", new { title = "Beta" })));
            Assert.Equal(new[] { "1", "2", "3" }, Ids(Data("getarticles", new { menuIds = new[] { 1, 2 } })));
            Assert.Equal(new[] { "2", "3" }, Ids(Data("getarticles", new { menuId = 2 })));
            // The keyword is matched case-insensitively against content in the store named by the
            // article's type. Beta's sketch also contains needle, yet only 3 comes back, so sketch
            // content is not searched.
            Assert.Equal(new[] { "3" }, Ids(Data("getarticles", new { menuId = 2, keyword = "NEEDLE" })));
            // A keyword also matches the title, case-insensitively and by part of a word.
            Assert.Equal(new[] { "1" }, Ids(Data("getarticles", new { keyword = "alp" })));

            // searcharticles returns bare titles rather than records.
            Assert.Equal(new[] { "Gamma" }, Data("searcharticles", new { keyword = "needle" }).Values<string>());
            Assert.Equal(new[] { "Alpha" }, Data("searcharticles", new { keyword = "alp" }).Values<string>());

            var stats = Data("getarticlestats", new { });
            Assert.Equal(3, stats.Value<int>("total"));
            Assert.Equal(7, stats.Value<int>("maxSortOrder"));
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"1\":1,\"2\":2}"), stats["byMenu"]));
            stats = Data("getarticlestats", new { keyword = "needle" });
            Assert.Equal(1, stats.Value<int>("total"));
            // maxSortOrder stays 7 under the keyword filter, so it is taken over all articles
            // while total and byMenu follow the filter.
            Assert.Equal(7, stats.Value<int>("maxSortOrder"));
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"2\":1}"), stats["byMenu"]));
        }

        private static string[] Ids(JToken records)
        {
            return records.Select(r => r.Value<string>("id")).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void TraceLogsAreFoundByArticleByDateOrAll()
        {
            Put("trace_log", new { articleId = "1", date = "2026-12-01" });
            Put("trace_log", new { articleId = "2", date = "2026-12-01" });
            Put("trace_log", new { articleId = "1", date = "2026-12-02" });

            // Ids 1, 2 and 3 follow put order in the empty store.
            Assert.Equal(new[] { 1, 3 }, Data("gettracelogs", new { articleId = "1" }).Select(l => l.Value<int>("id")).OrderBy(i => i));
            Assert.Equal(new[] { 1, 2 }, Data("gettracelogs", new { date = "2026-12-01" }).Select(l => l.Value<int>("id")).OrderBy(i => i));
            // Empty articleId and date act as no filter and return every log.
            Assert.Equal(3, ((JArray)Data("gettracelogs", new { articleId = "", date = "" })).Count);
        }

        [Fact]
        public void RecycleBinListsWithoutContentAndReturnsOneWhole()
        {
            Put("recycle_bin", new { id = "r1", title = "T", content = "C" });

            var listed = Assert.Single((JArray)Data("getrecyclebin", new { }));
            Assert.Equal("T", listed.Value<string>("title"));
            // The listing omits content; only getrecyclebinitem returns it.
            Assert.Null(listed["content"]);
            Assert.Equal("C", Data("getrecyclebinitem", new { id = "r1" }).Value<string>("content"));
        }

        [Fact]
        public void ExportLeavesHistoryOutAndImportReplacesEverything()
        {
            Put("menus", new { name = "旧菜单" });
            Put("markdown", new { id = "x", content = "一" });
            // The second put turns 一 into a history version, which the export must leave out.
            Put("markdown", new { id = "x", content = "二" });

            var backup = Data("exportall", new { });
            Assert.Equal("bratezo", backup.Value<string>("app"));
            Assert.Equal(1, backup.Value<int>("version"));
            // The backup holds every store except history, under data.
            Assert.Null(backup["data"]["history"]);
            Assert.Single((JArray)backup["data"]["menus"]);
            Assert.Equal("二", backup["data"]["markdown"][0].Value<string>("content"));

            Data("importall", new { data = new { markdown = new[] { new { id = "x", content = "三" } } } });
            // Import replaces every store, so menus absent from the backup end up empty and the
            // history is wiped as well.
            Assert.Empty((JArray)Data("getall", new { store = "menus" }));
            Assert.Empty((JArray)Data("gethistory", new { }));
            Assert.Equal("三", Data("get", new { store = "markdown", key = "x" }).Value<string>("content"));

            // data given as an array instead of an object is refused, and the stored markdown is
            // untouched.
            var refused = Call("importall", new { data = new[] { 1 } });
            Assert.False(refused.Value<bool>("ok"));
            Assert.Single((JArray)Data("getall", new { store = "markdown" }));

            Put("menus", new { name = "留" });
            // The articles record has no key, so the import fails as a whole: the empty menus list
            // is not applied and the earlier menu remains.
            var broken = Call("importall", new { data = new { menus = new object[0], articles = new[] { new { content = "无主键" } } } });
            Assert.False(broken.Value<bool>("ok"));
            Assert.Single((JArray)Data("getall", new { store = "menus" }));
        }
    }

    public class TodoStoreTests : DatabaseTest
    {
        [Fact]
        public void TodoIsInsertedUpdatedAndDeletedByIdAsStored()
        {
            var todos = DbContext.GetDb().GetCollection<TodoItem>("todos");
            var created = new DateTime(2026, 12, 1, 8, 0, 0);
            todos.Insert(new TodoItem { Id = "t1", Title = "买菜", ScheduleTime = created.AddDays(1), Enabled = true, CreateTime = created, UpdateTime = created });
            // Update replaces the whole stored document, so every field checked below comes from
            // this second object.
            todos.Update(new TodoItem { Id = "t1", Title = "买水果", ScheduleTime = created.AddDays(2), CronExpression = "0 0 8 * * ?", Enabled = false, IsCompleted = true, LastTriggerTime = created.AddHours(1), CreateTime = created, UpdateTime = created.AddHours(2) });

            // LiteDB takes the property named Id as the document _id, so the untyped FindById
            // below finds this same document.
            var stored = todos.Query().Where(p => p.Id == "t1").FirstOrDefault();
            Assert.Equal("买水果", stored.Title);
            Assert.Equal(created.AddDays(2), stored.ScheduleTime);
            Assert.Equal("0 0 8 * * ?", stored.CronExpression);
            Assert.False(stored.Enabled);
            Assert.True(stored.IsCompleted);
            Assert.Equal(created.AddHours(1), stored.LastTriggerTime);
            Assert.Equal(created, stored.CreateTime);
            Assert.Equal(created.AddHours(2), stored.UpdateTime);
            // NearTriggerLevel is marked BsonIgnore, so the raw document has no such field.
            Assert.False(DbContext.GetDb().GetCollection("todos").FindById("t1").ContainsKey("NearTriggerLevel"));

            todos.Delete("t1");
            Assert.Equal(0, todos.Count());
        }

        [Theory]
        [InlineData(false, null, 0)]
        [InlineData(true, -5, 0)]
        [InlineData(false, 120, 0)]
        [InlineData(false, 30, 1)]
        [InlineData(false, -5, 2)]
        public void NearTriggerLevelFollowsTheScheduleTime(bool completed, int? minutesAhead, int expected)
        {
            var todo = new TodoItem
            {
                IsCompleted = completed,
                ScheduleTime = minutesAhead.HasValue ? DateTime.Now.AddMinutes(minutesAhead.Value) : (DateTime?)null
            };
            Assert.Equal(expected, todo.NearTriggerLevel);
        }
    }
}
