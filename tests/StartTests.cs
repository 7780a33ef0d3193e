/*
 * Checks that the first start writes belnelin.betterqueue.cfg with the AutoSelect, ShowPreview and
 * EditorKey defaults plus a description. A non-fresh restart must then read the edited AutoSelect
 * while ShowPreview keeps its default.
 */
using System.IO;
using Xunit;

namespace BetterQueue.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWritesItsConfigAndReadsEditedValuesAtTheNextStart()
        {
            var plugin = Session.Start();
            Assert.NotNull(plugin);
            string cfg = File.ReadAllText(Session.Config("belnelin.betterqueue.cfg"));
            Assert.Contains("AutoSelect = true", cfg);
            Assert.Contains("ShowPreview = true", cfg);
            Assert.Contains("EditorKey = F7", cfg);
            Assert.Contains("Automatically select planned permanent items", cfg);
            File.WriteAllText(Session.Config("belnelin.betterqueue.cfg"), cfg.Replace("AutoSelect = true", "AutoSelect = false"));
            // With fresh false the folder and edited config survive the restart.
            plugin = Session.Start(fresh: false);
            Assert.False(plugin.AutoSelect.Value);
            Assert.True(plugin.Preview.Value);
        }
    }
}
