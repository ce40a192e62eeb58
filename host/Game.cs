// The start: does the mod loader's, the content loader's and the game's part, and no more.
using System.IO;
using BepInEx;
using Champions_of_Elatt;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Game
    {
        public const string MainMenuScene = "MainMenu_Empty";

        // How long the player stays on the main menu before picking a save: long enough for the
        // menu-time work (the plug-in's fetch at the menu, its audio guards) to run.
        public const float MenuSeconds = 15f;

        // The game's build: its scenes that the plug-in names (gameplay, quest, donor and effect scenes).
        public static readonly string[] BuildScenes =
        {
            MainMenuScene, "AntiqueField", "AntiqueField_Dungeon4", "AntiqueField_Dungeon8", "Monsoon",
            "Chersonese_Dungeon4_CommonPath", "Hallowed_Dungeon1", "Abrassar_Dungeon4", "Emercar_Dungeon3",
            "EmercarDungeonsBosses",
        };

        // The mod loader: lays out BepInEx/config under the root and creates the plug-in (Awake runs);
        // then the content loader reads the packs beside the plug-in's DLL and raises OnPacksLoaded.
        public static Plugin Boot(string bepInExRoot)
        {
            foreach (string scene in BuildScenes)
            {
                SceneManager.AddToBuild(scene);
            }
            Paths.SetRoot(bepInExRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            ResourcesPrefabManager.Instance.Load();
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin plugin = manager.AddComponent<Plugin>();
            SLHostEntry.LoadPacks(Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
            return plugin;
        }

        // The game: the main menu, where the player waits MenuSeconds before going on.
        public static void LoadMainMenu()
        {
            SceneManager.LoadScene(MainMenuScene);
            Engine.Frame();
            Engine.Tick(MenuSeconds);
        }

        // The game: loads a gameplay scene with a local player, then marks loading done.
        public static Character EnterGameplay(string scene)
        {
            NetworkLevelLoader.Instance.SetLoading(true);
            SceneManager.LoadScene(scene);
            Character player = Character.Create("Player", Vector3.zero, true, Character.Factions.Player);
            Engine.Frame();
            NetworkLevelLoader.Instance.SetLoading(false);
            Engine.Frame();
            return player;
        }

        // Ends a run so another can boot in the same process.
        public static void Shutdown()
        {
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            Engine.Reset();
        }
    }
}
