/*
 * Exercises the plug-in's guards inside the running game that the "game" test collection shares.
 * The guards covered are the audio manager's field, the sound pool's repair, the sweep of health
 * bars left behind, the repeat window on Shared Guidance's fire, and two passes at pack load that
 * change item visuals. Each test changes live world state and puts it back in a finally block.
 * Engine.Frame or Engine.Tick lets destroyed objects really go and lets timed work run before the
 * asserts read the result. The last test copies the plug-in's folder and starts a separate host
 * process, so a broken bundle can be loaded without touching the shared game.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Champions_of_Elatt;
using Champions_of_Elatt.Cleric;
using SideLoader;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit hands every class in the "game" collection the same Booted fixture and runs them one
    /// after another, so anything a test leaves in the world is seen by the next one; that is why
    /// each test cleans up in finally.
    /// </summary>
    [Collection("game")]
    public class GuardTests
    {
        /// <summary>
        /// The booted game shared by the whole collection: the player, scene visits and the log
        /// text written so far.
        /// </summary>
        private readonly Booted game;

        public GuardTests(Booted game)
        {
            this.game = game;
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed Object compare equal to null, so this
        /// reports whether the engine object is still alive even while the C# reference is held.
        /// </summary>
        private static bool Alive(Object o) => o != null;

        // ---------------------------------------------------------------------------------------
        // AudioManagerGuard
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_scene_audio_manager_does_not_take_the_field_and_a_dying_current_one_hands_it_to_a_living_one()
        {
            // Saved before anything changes, so the finally block can restore the field however
            // the asserts end.
            GlobalAudioManager original = Global.AudioManager;
            // Both objects are created before the try, so the finally block can destroy them
            // whichever assert fails.
            GameObject sceneAudio = new GameObject("Scene Audio");
            GameObject kept = new GameObject("Kept Audio");
            try
            {
                // A scene brings its own manager: the field stays on the one the game was using.
                sceneAudio.AddComponent<GlobalAudioManager>();
                Assert.Same(original, Global.AudioManager);

                // One kept across scenes is the game's to manage and takes the field...
                Object.DontDestroyOnLoad(kept);
                // DontDestroyOnLoad is applied before the component is added, so the object
                // already counts as kept across scenes when the manager appears on it.
                GlobalAudioManager persistent = kept.AddComponent<GlobalAudioManager>();
                Assert.Same(persistent, Global.AudioManager);

                // ...and when it dies, the field moves to a living one before it goes.
                Object.Destroy(kept);
                // Object.Destroy takes effect only at the end of the frame, so a frame must pass
                // before the hand-back can be seen.
                Engine.Frame();
                Assert.Same(original, Global.AudioManager);
            }
            finally
            {
                Object.Destroy(sceneAudio);
                Object.Destroy(kept);
                Engine.Frame();
                // Set only after the frame in which both test managers are gone, so nothing they
                // do on their way out can leave the field pointing at them.
                Global.AudioManager = original;
            }
        }

        // ---------------------------------------------------------------------------------------
        // AudioPoolRepair
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_sound_whose_clip_or_pool_object_was_destroyed_is_built_afresh_on_its_next_play()
        {
            GlobalAudioManager audio = Global.AudioManager;
            // One fixed sound is played every time, so each PlaySound call reaches the same pooled
            // entry.
            const GlobalAudioManager.Sounds sound = GlobalAudioManager.Sounds.SFX_SKILL_ShieldCharge_Whoosh;
            SplitableSoundSource first = audio.PlaySound(sound, 0f, 1f, 1f, 1f, 1f);
            Engine.Tick(1.5f); // done playing: free to be handed out again

            // An asset sweep took the cached instance's clip.
            Object.Destroy(first.GetComponent<AudioSource>().clip);
            // A frame lets the clip's destruction take effect, so the cached instance really holds
            // a dead clip when the sound is asked for again.
            Engine.Frame();
            SplitableSoundSource second = audio.PlaySound(sound, 0f, 1f, 1f, 1f, 1f);
            // A different instance, with a living clip, shows that the entry with the dead clip
            // was rebuilt rather than handed out again.
            Assert.NotSame(first, second);
            Assert.True(Alive(second.GetComponent<AudioSource>().clip));

            // The pool object itself went with a scene: a new one is made under the manager.
            Object.Destroy((GameObject)At.GetField(audio, "m_soundPool"));
            Engine.Frame();
            SplitableSoundSource third = audio.PlaySound(sound, 0f, 1f, 1f, 1f, 1f);
            GameObject pool = (GameObject)At.GetField(audio, "m_soundPool");
            Assert.True(Alive(pool));
            // The parent checks fail if the pool was recreated loose in the scene, or if the new
            // sound was placed outside the new pool.
            Assert.Same(audio.transform, pool.transform.parent);
            Assert.Same(pool.transform, third.transform.parent);
        }

        // ---------------------------------------------------------------------------------------
        // NpcHealthBarSuppressor (the sweep of bars left behind)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_health_bar_whose_character_is_gone_is_cleared_by_the_sweep_and_a_live_ones_bar_is_kept()
        {
            Character kept = Character.Create("Barred", new Vector3(4000f, 0f, 0f), false, Character.Factions.Bandits);
            Character gone = Character.Create("Gone", new Vector3(4002f, 0f, 0f), false, Character.Factions.Bandits);
            // A frame lets the bar display create listeners for the two new characters before they
            // are looked up.
            Engine.Frame();
            // Re-queried on each call so it sees the current set of bars; passing true includes
            // inactive listeners.
            CharacterBarListener[] Bars() => game.Player.GetComponentInChildren<CharacterBarDisplayHolder>().GetComponentsInChildren<CharacterBarListener>(true);
            try
            {
                // Single throws on zero or several matches, so each character must own exactly one
                // bar.
                CharacterBarListener keptBar = Bars().Single(b => b.TargetCharacter == kept);
                CharacterBarListener orphan = Bars().Single(b => b.TargetCharacter == gone);
                Engine.Tick(40f); // the holder search retries every 30 s; earlier tests' bars are cleared
                // Only log text written after this offset is searched, so a similar line from an
                // earlier test's sweep cannot satisfy the assert.
                int from = game.Log.Length;
                Object.Destroy(gone.gameObject);
                Engine.Tick(11f); // two 5 s sweeps
                Assert.False(Alive(orphan));
                Assert.True(Alive(keptBar));
                // The exact text with a count of 1 means only the orphan was cleared by this
                // sweep; any other dead character's bar still around would raise the count.
                Assert.Contains("[NpcBars] Cleared 1 health bar(s) left behind by a character that no longer exists.", game.Log.Substring(from));
            }
            finally
            {
                Object.Destroy(kept.gameObject);
                Engine.Frame();
            }
        }

        // ---------------------------------------------------------------------------------------
        // EffectRepeatGuard (through Shared Guidance's fire)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_second_Shared_Guidance_fire_of_one_boon_within_its_window_is_dropped_and_one_after_it_goes_through()
        {
            Character caster = Character.Create("Repeat Caster", new Vector3(4100f, 0f, 0f), true, Character.Factions.Player);
            Character ally = Character.Create("Repeat Ally", new Vector3(4102f, 0f, 0f), false, Character.Factions.Player);
            StatusEffectManager cs = caster.StatusEffectMngr;
            StatusEffectManager als = ally.StatusEffectMngr;
            // Gain adds the status from its prefab on the caster and lets a frame pass, so the
            // trigger reacts before the next step.
            void Gain(string id) { cs.AddStatusEffect(ResourcesPrefabManager.Instance.GetOrCreateStatusPrefab(id, typeof(StatusEffect)), null); Engine.Frame(); }
            // Removes the status from both characters, so the next Gain is a fresh fire and the
            // ally's state reads cleanly.
            void Lose(string id) { cs.RemoveStatusWithIdentifierName(id); als.RemoveStatusWithIdentifierName(id); Engine.Frame(); }
            try
            {
                Gain(SharedGuidanceStatusEffect.Identifier); // the primer; the first frame is the baseline
                Gain("Force Bubble");
                Assert.True(als.HasStatusEffect("Force Bubble"));

                // Primed again and the same boon within the window: not fired, primer kept.
                Lose("Force Bubble");
                Gain(SharedGuidanceStatusEffect.Identifier);
                Gain("Force Bubble");
                // The boon did not reach the ally: this second fire fell inside the repeat window
                // and was dropped.
                Assert.False(als.HasStatusEffect("Force Bubble"));
                Assert.True(cs.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));

                // Ticking the full window, plus the frames that Lose and Gain add, puts the next
                // fire past it.
                Engine.Tick(SharedGuidanceTrigger.FireRepeatWindowSeconds);
                Lose("Force Bubble");
                // No new primer is gained here: the one kept in the step above still primes this
                // fire.
                Gain("Force Bubble");
                Assert.True(als.HasStatusEffect("Force Bubble"));
            }
            finally
            {
                Object.Destroy(caster.gameObject);
                Object.Destroy(ally.gameObject);
                Engine.Frame();
            }
        }

        // ---------------------------------------------------------------------------------------
        // GhostMaterial (at pack load, on the herald items)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void The_herald_items_visuals_render_in_the_ghost_material_of_item_3200040_and_other_items_keep_theirs()
        {
            // The material every herald piece must share is read from the first renderer of the
            // source item's visual, inactive renderers included.
            Transform source = ResourcesPrefabManager.Instance.GetItemPrefab(GhostMaterial.SourceItemID).GetItemVisual(true);
            Material ghost = source.GetComponentInChildren<Renderer>(true).sharedMaterial;
            // Reads renderers from the visuals SideLoader links to the item prefab, including
            // inactive ones, because a visual may sit disabled on the prefab.
            Renderer[] RenderersOf(int id) => CustomItemVisuals.GetItemVisualLink(ResourcesPrefabManager.Instance.GetItemPrefab(id))
                .ItemVisuals.GetComponentsInChildren<Renderer>(true);

            // The herald armour pieces (the shield, -1905, clones a weapon, whose stand-in has no model).
            foreach (int id in new[] { -1900, -1901, -1902, -1903, -1904, -1906, -1907 })
            {
                Renderer[] renderers = RenderersOf(id);
                Assert.NotEmpty(renderers);
                // Assert.Same checks every material slot of every renderer against the one
                // Material instance, so a copy of it would fail.
                Assert.All(renderers, r => Assert.All(r.sharedMaterials, m => Assert.Same(ghost, m)));
            }
            // Outside the herald set, the Oathbound Hood keeps its own.
            Assert.DoesNotContain(RenderersOf(-1908).SelectMany(r => r.sharedMaterials), m => m == ghost);
        }

        // ---------------------------------------------------------------------------------------
        // ItemVisualReapply (at pack load, on the Thermal Spear)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void The_Thermal_Spear_takes_its_bundle_model_and_a_pack_whose_bundle_lacks_it_leaves_the_spear_as_cloned()
        {
            // In the shared game the real bundle held the model, so its load log shows the spear's
            // visual being replaced.
            Assert.Contains("[VisualReapply] Item -1953 (Thermal Spear): replaced", game.Log);

            // A copy of the plug-in's folder whose thermalspear bundle holds another model, started
            // as the game would start it.
            string from = Path.GetDirectoryName(typeof(Host.Game).Assembly.Location);
            // A fresh GUID folder keeps repeated or concurrent runs from overwriting each other's
            // copy.
            string run = Path.Combine(Path.GetTempPath(), "elatt-run-" + System.Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the folder layout, so the copied host finds
                // SideLoader/AssetBundles where it expects it.
                string to = Path.Combine(run, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // The bundle file is overwritten so that it lists a single asset, BrokenSpear, which
            // is the asset the expected log line reports as the bundle's contents.
            File.WriteAllText(Path.Combine(run, "SideLoader", "AssetBundles", "thermalspear"), "BrokenSpear\n");
            // Host.dll is run from the copy through the dotnet CLI, with the copy as its working
            // directory, so it loads the altered bundle and not the test's own files.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(run, "Host.dll") + "\" AntiqueField 0")
            {
                WorkingDirectory = run,
                RedirectStandardOutput = true,
            };
            using Process host = Process.Start(start);
            // Standard output is read to the end before WaitForExit, because a child that fills
            // the pipe buffer would otherwise block and the wait would never return.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // The copy is removed before the asserts, so a failing assert still leaves no folder
            // behind.
            Directory.Delete(run, true);

            Assert.Equal(0, host.ExitCode);
            Assert.Contains("[VisualReapply] Bundle 'thermalspear' has no prefab 'ThermalSpear'. Assets in it: BrokenSpear", output);
            // No line for the item at all: the spear keeps its cloned visual instead of receiving
            // some other model.
            Assert.DoesNotContain("[VisualReapply] Item -1953", output);
        }
    }
}
