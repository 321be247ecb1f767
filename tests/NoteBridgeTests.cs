using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaaS.BrateZo.WinLocal.Tests
{
    public class NoteBridgeTests : IDisposable
    {
        public NoteBridgeTests()
        {
            // The database handle is static and its file sits in the program folder, so every
            // test starts from an empty file.
            NoteBridge.Shutdown();
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "biji.db"));
        }

        public void Dispose()
        {
            NoteBridge.Shutdown();
        }

        private static JObject Call(string action, object payload)
        {
            var json = new NoteBridge().CallAsync(action, JObject.FromObject(payload).ToString()).Result;
            return JObject.Parse(json);
        }

        [Fact]
        public void PutRecordComesBackFromGet()
        {
            var put = Call("put", new { store = "markdown", record = new { id = "a1", title = "笔记", content = "正文" } });
            Assert.True(put.Value<bool>("ok"));

            var got = Call("get", new { store = "markdown", key = "a1" });
            Assert.True(got.Value<bool>("ok"));
            Assert.Equal("正文", got["data"].Value<string>("content"));
        }
    }
}
