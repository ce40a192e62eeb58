/*
 * Checks the game as the Booted fixture started it, using its captured log and the plug-in's
 * object: the greeting, the components Awake attaches, and the Harmony patches owned by the
 * plug-in's GUID. The second test copies the plug-in's config with one setting flipped into a
 * fresh directory, boots a separate host process there, and reads that process's standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly Booted game;

        public StartTests(Booted game)
        {
            this.game = game;
        }

        [Fact]
        public void Awake_runs_every_step_and_applies_every_patch()
        {
            Assert.Contains("Hello world from Champions of Elat 1.0.0!", game.Log);
            Assert.DoesNotContain("[Startup]", game.Log);
            // The player waited at the main menu long enough for the fetch made there.
            Assert.Contains("[Ambush] Menu fetch done", game.Log);
            // Every component Awake adds is on the plug-in's object.
            string[] added = { "VFXTester", "TrainerDebug", "NpcSpawner", "EnemyTemplateHarvester", "LastBoonWatch",
                "ManaPassiveRegen", "WeaponChargeDriver", "GraftedVisuals", "RigidVisualScaler", "GuideOfWindsAuraWatcher" };
            string[] present = game.Plugin.GetComponents<UnityEngine.Component>().Select(c => c.GetType().Name).ToArray();
            Assert.All(added, name => Assert.Contains(name, present));
            // Every patch class in the plug-in took: its target carries a patch of the plug-in's.
            Type[] patchClasses = typeof(Champions_of_Elatt.Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
            Assert.NotEmpty(patchClasses);
            // Uses >= rather than equality, because patch classes whose target cannot be resolved
            // are left out of the count. Classes that share a target are only counted once.
            int patchedByPlugin = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Champions_of_Elatt.Plugin.GUID));
            Assert.True(patchedByPlugin >= patchClasses.Select(TargetOf).Where(m => m != null).Distinct().Count());
        }

        private static MethodBase TargetOf(Type patchClass)
        {
            // Merges all of the class's HarmonyPatch attributes into one description. The result
            // is null unless both a type and a method name are known; when argument types are
            // given, they pick the overload.
            HarmonyMethod info = HarmonyMethod.Merge(patchClass.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
            if (info.declaringType == null || info.methodName == null) return null;
            return info.argumentTypes != null
                ? AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)
                : AccessTools.Method(info.declaringType, info.methodName);
        }

        [Fact]
        public void A_second_boot_reads_back_a_config_value_changed_in_the_file()
        {
            string cfg = Path.Combine(game.Root, "config", Champions_of_Elatt.Plugin.GUID + ".cfg");
            Assert.True(File.Exists(cfg));
            // The running game has profiling off, so that the new process's output can show the
            // changed value.
            Assert.False(Champions_of_Elatt.Plugin.ProfileModWork.Value);

            // Boots again in a new process, as a restarted game would, after the file is edited.
            string run = Path.Combine(Path.GetTempPath(), "elatt-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(run, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(run, "BepInEx", "config", Path.GetFileName(cfg)),
                File.ReadAllText(cfg).Replace("ProfileModWork = false", "ProfileModWork = true"));
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host.Game).Assembly.Location + "\" AntiqueField 21")
            {
                WorkingDirectory = run,
                RedirectStandardOutput = true,
            };
            using Process host = Process.Start(start);
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // stall the child while the test waits for it to exit.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Equal(0, host.ExitCode);
            // Profiling on: the breakdown is logged every 20 s of play.
            Assert.Contains("[Perf]", output);
            Assert.DoesNotContain("[Perf]", game.Log);
        }
    }
}
