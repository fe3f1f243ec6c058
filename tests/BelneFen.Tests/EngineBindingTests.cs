using System;
using System.IO;
using AresInterop;
using AresInterop.Flow;
using Xunit;

namespace BelneFen.Tests
{
    public class EngineBindingTests
    {
        [Fact]
        public void ExternCallsReachTheirNativeMethods()
        {
            string folder = Path.Combine(Path.GetTempPath(), "belnefen-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "screens.json"), "{\"empty\": {\"panels\": []}}");
            Config.Load(folder);
            Directory.Delete(folder, true);

            FlowManager.GotoScreen("empty");
            FlowManagerNative.FinishScreenChanges();

            Assert.Equal("empty", FlowManager.CurScreen);
            Assert.Null(FlowManager.FindPanel("none"));
        }
    }
}
