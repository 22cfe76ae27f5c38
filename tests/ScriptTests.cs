using System.IO;
using AssetBundles;
using Torrenex;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ScriptTests
    {
        private class GameTable : IStatic
        {
            public int Parses;
            public void Parse() => Parses++;
        }

        [Fact]
        public void StaticPoolKeepsOneParsedInstanceAType()
        {
            GameTable table = StaticPool.Get<GameTable>();
            Assert.Same(table, StaticPool.Get<GameTable>());
            Assert.Equal(1, table.Parses);
        }

        [Fact]
        public void RecorderWritesEachNameOnceWhileRecording()
        {
            AssetBundleLoadRecorder recorder = AssetBundleLoadRecorder.Instance();
            Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "mini.txt"), recorder.Path);
            recorder.Path = Path.GetTempFileName();
            recorder.Clear();

            Assert.False(recorder.Record("off"));
            Assert.False(File.Exists(recorder.Path));
            recorder.SetRecordToggle(true);
            Assert.True(recorder.Record("a"));
            Assert.False(recorder.Record("a"));
            Assert.True(recorder.Record("b"));
            Assert.Equal("a\nb\n", File.ReadAllText(recorder.Path));

            recorder.Clear();
            Assert.False(File.Exists(recorder.Path));
            Assert.True(recorder.Record("a"));
            recorder.Clear();
            recorder.SetRecordToggle(false);
        }

        [Fact]
        public void LoadedAssetsPreferTheStoredAssetThenAFinishedRequest()
        {
            Object stored = new Object(), loaded = new Object();
            var request = new AssetBundleRequest { asset = loaded, allAssets = new[] { loaded } };
            var assets = new LoadedAssets { request = request };
            Assert.Null(assets.GetAsset());
            Assert.Null(assets.GetAllAssets());

            request.isDone = true;
            Assert.Same(loaded, assets.GetAsset());
            Assert.Equal(new[] { loaded }, assets.GetAllAssets());

            assets.asset = stored;
            assets.allAssets = new[] { stored };
            Assert.Same(stored, assets.GetAsset());
            Assert.Equal(new[] { stored }, assets.GetAllAssets());

            Assert.Equal(2, new LoadedAssetBundle(new AssetBundle("a.prefab", "b.png")).loadedCont);
        }
    }
}
