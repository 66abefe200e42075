using System;
using System.IO;
using System.Text.RegularExpressions;
using Reptile;
using UnityEngine;
using Xunit;

// The plugin and its patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PermanentCombo.Tests
{
    // Each test hosts the plugin as the loader and engine do, on a fresh stand-in game.
    public sealed class PluginTests : IDisposable
    {
        private readonly StringWriter console = new StringWriter();
        private readonly StageProgress progress = new StageProgress();
        private readonly WorldHandler world = new WorldHandler();
        private readonly Player player = new Player();
        private PermanentComboPlugin plugin;

        public PluginTests()
        {
            // The stub config file is read relative to the working directory, so each test gets
            // its own settings file.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            // Count reads everything written here, both log lines and the "[screen]" labels.
            Console.SetOut(console);
            Core.Instance = new Core { SaveManager = new SaveManager { CurrentSaveSlot = new SaveSlot { stageProgress = progress } } };
            world.currentPlayer = player;
            WorldHandler.instance = world;
            // unscaledTime is static, so it is reset for the toast timing checks.
            Time.unscaledTime = 0f;
        }

        public void Dispose()
        {
            // Null after a test has unloaded the plugin itself, which keeps OnDestroy from being
            // sent twice.
            plugin?.SendMessage("OnDestroy");
            // Ends the combo so that no later test's frame sees it as retained.
            player.DropCombo();
        }

        private void Load(string settings = "")
        {
            Directory.CreateDirectory("BepInEx/config");
            // The file name has to be the plugin's GUID plus ".cfg". Each settings line lands in
            // the "Permanent Combo" section because it follows that header.
            File.WriteAllText("BepInEx/config/brc.permanentcombo.cfg", "# test settings\n[Permanent Combo]\n" + settings);
            plugin = new PermanentComboPlugin();
            plugin.SendMessage("Awake");
        }

        private void Frame(params KeyCode[] keys)
        {
            Input.KeysDown.UnionWith(keys);
            plugin.SendMessage("Update");
            plugin.SendMessage("OnGUI");
            Input.KeysDown.Clear();
        }

        private void Land(float points)
        {
            player.DoTrick(points);
            // Running exactly ComboTimeOutSeconds takes the timeout from 1 to 0, so the game calls
            // LandCombo.
            player.RunComboTimeOut(Player.ComboTimeOutSeconds);
        }

        /// <summary>
        /// Escaped, so dots and parentheses in messages match literally.
        /// </summary>
        private int Count(string text) => Regex.Matches(console.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void LoadBindsSettingsFromFileOrDefaultsAndAppliesBothPatches()
        {
            // The commented line is skipped by the stub parser, so RecordRetainedCombos stays at
            // its default of false.
            Load("ToggleKey = F9\nPreserveMultiplier = false\n# RecordRetainedCombos = true\n");

            Assert.Contains("PermanentCombo 1.0.0 loaded: 2/2 patches applied. Enabled=True, ToggleKey=F9, ResetKey=F7, "
                + "AllowManualReset=True, PreserveMultiplier=False, PauseDuringEncounters=True, RecordRetainedCombos=False",
                console.ToString());
        }

        [Fact]
        public void HumanLandingIsKeptWithRefilledTimeout()
        {
            Load();
            // Trace: 100 x 1, then Land(50) gives base 150 x 2, which is kept, so score stays 0.
            // Land(10) gives 160 x 3, and the timeout is refilled to 1. Only one retained message
            // is expected even though the game lands twice.
            player.DoTrick(100);
            Land(50);
            Land(10);
            Frame();

            Assert.Equal(0f, player.score);
            Assert.Equal(160f, player.baseScore);
            Assert.Equal(Player.ComboTimeOutSeconds, player.comboTimeOut);
            Assert.Equal(1, Count("Combo retained (base 150 x 2)."));
            Assert.Equal(1, Count("Combo retained"));
        }

        [Fact]
        public void AiLandingAndLandingWithoutComboRunTheGame()
        {
            Load();
            // Landing with no combo leaves the timeout at 0, so nothing was refilled.
            player.LandCombo();
            Assert.Equal(0f, player.comboTimeOut);

            var ai = new Player { isAI = true };
            ai.DoTrick(40);
            ai.LandCombo();
            Assert.Equal(40f, ai.score);
            Assert.Equal(40f, progress.highestCombo);
            Assert.Equal(0, Count("Combo retained"));
        }

        [Fact]
        public void MultiplierIsFoldedWhenNotPreserved()
        {
            Load("PreserveMultiplier = false\n");
            // Trace: two tricks give 200 x 2, and Land(0) gives 200 x 3, folded to 600 x 1. The
            // next Land(0) gives 600 x 2, folded to 1200 x 1.
            player.DoTrick(100);
            player.DoTrick(100);
            Land(0);
            Assert.Equal((600f, 1f), (player.baseScore, player.scoreMultiplier));

            Land(0);
            Assert.Equal((1200f, 1f), (player.baseScore, player.scoreMultiplier));
            player.DropCombo();

            // A multiplier of 1 or less, or a product that overflows, leaves both as they are.
            Land(70);
            Assert.Equal((70f, 1f), (player.baseScore, player.scoreMultiplier));
            // 70 + float.MaxValue rounds to float.MaxValue with multiplier 2. Their product
            // overflows, so nothing is folded.
            player.DoTrick(float.MaxValue);
            player.LandCombo();
            Assert.Equal((float.MaxValue, 2f), (player.baseScore, player.scoreMultiplier));
        }

        [Fact]
        public void ChallengeBanksTheKeptComboAndCombosInItBankNormally()
        {
            Load();
            Land(100);
            world.currentEncounter = new Encounter();
            // The first frame with an encounter banks the kept 100 into score and ends the combo.
            Frame();

            Assert.Equal(1, Count("Challenge started: banking the retained combo"));
            Assert.Equal(100f, player.score);
            Assert.False(player.IsComboing());

            Land(30);
            Assert.Equal(130f, player.score);
            // A second frame in the same challenge is expected to log nothing more.
            Frame();
            Assert.Equal(1, Count("Challenge started"));
        }

        [Fact]
        public void CombosAreKeptInChallengesWhenNotPaused()
        {
            // With pausing off, a landing during a challenge is kept like any other.
            Load("PauseDuringEncounters = false\n");
            world.currentEncounter = new Encounter();
            Land(100);
            Frame();

            Assert.Equal(0f, player.score);
            Assert.Equal(100f, player.baseScore);
            Assert.Equal(0, Count("Challenge started"));
        }

        [Fact]
        public void BankingAKeptComboLeavesTheRecordUnlessRecorded()
        {
            Load();
            Land(100);
            world.currentEncounter = new Encounter();
            Frame();
            Assert.Equal(100f, player.score);
            Assert.Equal(0f, progress.highestCombo);
            // The SetHighestCombo prefix blocked the write, so the snapshot had nothing to restore.
            Assert.Equal(0, Count("record restored"));

            // A combo that was never kept sets the record as the game does.
            Land(30);
            Assert.Equal(30f, progress.highestCombo);
        }

        [Fact]
        public void RecordRetainedCombosLetsAKeptComboSetTheRecord()
        {
            Load("RecordRetainedCombos = true\n");
            Land(100);
            world.currentEncounter = new Encounter();
            Frame();

            Assert.Equal(100f, progress.highestCombo);
        }

        [Fact]
        public void ToggleKeyAndEnabledSettingTurnTheModOnAndOff()
        {
            // The toggle key used here is F8.
            Load();
            Land(100);
            Frame(KeyCode.F8);
            Assert.Equal(1, Count("PermanentCombo OFF (via hotkey)"));
            Assert.Equal(1, Count("[screen] PermanentCombo OFF"));

            // Once off, a kept combo banks the next time the game lands it, without the record.
            player.RunComboTimeOut(Player.ComboTimeOutSeconds);
            Assert.Equal(100f, player.score);
            Assert.Equal(0f, progress.highestCombo);

            // The mod is already off, so setting false is expected to log nothing; the stub Value
            // setter raises SettingChanged only on a change.
            plugin.Config["Permanent Combo", "Enabled"].SetSerializedValue("false");
            Assert.Equal(0, Count("via config"));
            plugin.Config["Permanent Combo", "Enabled"].SetSerializedValue("true");
            Assert.Equal(1, Count("PermanentCombo ON (via config)"));
            Frame();
            Assert.Equal(1, Count("[screen] PermanentCombo ON"));
        }

        [Fact]
        public void ResetKeyDiscardsTheComboWithoutBankingOrRecord()
        {
            Load();
            Land(100);
            Frame(KeyCode.F7);

            Assert.Equal(1, Count("[screen] PermanentCombo: combo reset"));
            Assert.False(player.IsComboing());
            Assert.Equal((0f, 0f), (player.score, progress.highestCombo));
        }

        [Fact]
        public void ResetIsRefusedInChallengesAndWithoutCombo()
        {
            Load("PauseDuringEncounters = false\n");
            // The reset key F7 is pressed with no combo running, which gives the "no combo" label.
            Frame(KeyCode.F7);
            Assert.Equal(1, Count("[screen] PermanentCombo: no combo to reset"));

            Land(100);
            // Pausing is off here, so the combo stays kept in the challenge and the reset is
            // refused instead of the combo being banked.
            world.currentEncounter = new Encounter();
            Frame(KeyCode.F7);
            Assert.Equal(1, Count("[screen] PermanentCombo: reset is disabled during challenges"));
            Assert.Equal(100f, player.baseScore);
        }

        [Fact]
        public void ResetKeyDoesNothingWhenNotAllowed()
        {
            Load("AllowManualReset = false\n");
            Land(100);
            Frame(KeyCode.F7);

            Assert.Equal(100f, player.baseScore);
            // No label at all is drawn, not even a refusal.
            Assert.Equal(0, Count("[screen]"));
        }

        [Fact]
        public void ToastIsDrawnForTwoUnscaledSeconds()
        {
            Load();
            Frame(KeyCode.F8);
            // The toast still shows at exactly 2 seconds after the key, so there are two labels.
            // At 2.01 it is gone, and the total stays 2.
            Time.unscaledTime = 2f;
            Frame();
            Assert.Equal(2, Count("[screen] PermanentCombo OFF"));

            Time.unscaledTime = 2.01f;
            Frame();
            Assert.Equal(2, Count("[screen]"));
        }

        [Fact]
        public void UnloadRemovesThePatches()
        {
            Load();
            plugin.SendMessage("OnDestroy");
            // Cleared so that Dispose doesn't send OnDestroy again.
            plugin = null;
            Land(100);

            // Without the patches, the game banks the 100 combo and sets the record itself.
            Assert.Equal(100f, player.score);
            Assert.Equal(100f, progress.highestCombo);
        }
    }
}
