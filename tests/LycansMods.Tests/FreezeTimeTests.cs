using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class FreezeTimeTests
    {
        public FreezeTimeTests() => Game.Start();

        [Fact]
        public void LoadsWithDevModeAndIsRefusedWithout()
        {
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos["lycans.freezetime"].Instance.enabled);

            Game.SetDevMode(false);
            int mark = Game.Mark;
            var refused = new GameObject("again").AddComponent<LycansMod.FreezeTime.Plugin>();
            Game.SetDevMode(true);

            Assert.False(refused.enabled);
            Assert.True(Game.Logged(mark, "Lycans Freeze Time : mod en développement"));
            Assert.Empty(refused.Config.Keys);
        }
    }
}
