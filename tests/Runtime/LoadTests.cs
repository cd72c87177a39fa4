/*
 * Loads the Keel plug-in through KeelWorld, checks that it is ready, has settings, logged its
 * registration and patched CustomFixedUpdate, then checks after Dispose that readiness, settings
 * and every patch owned by Plugin.Guid are gone.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Runtime;

namespace Keel.Tests.Runtime;

public class LoadTests
{
    [Fact]
    public void Job1_LoadsBindsPatchesAndTearsDown()
    {
        string log;
        using (var world = new KeelWorld())
        {
            Assert.True(Plugin.Ready);
            Assert.NotNull(Plugin.Settings);
            Assert.Contains("Keel registered", world.Log);
            Assert.Contains(HarmonyLib.Harmony.GetAllPatchedMethods(), m => m.Name == "CustomFixedUpdate");
            // Copied inside the block, so the check below covers only what was logged before
            // teardown.
            log = world.Log;
        }
        Assert.False(Plugin.Ready);
        Assert.Null(Plugin.Settings);
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.DoesNotContain("Keel modules rejected", log);
    }
}
