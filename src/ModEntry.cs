using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using Reptile;
using UnityEngine;

namespace PermanentCombo
{
    // The combo is not banked when the player would normally land it. Instead
    // its timeout is refilled, so the combo stays alive while the player is
    // idle or exploring.
    //
    // Optional behavior: the combo multiplier can be kept while idle (toggle:
    // PreserveMultiplier); normal combo rules apply during challenges (toggle:
    // PauseDuringEncounters, on by default); and the highest-combo record is
    // not updated when a retained combo is banked (toggle: RecordRetainedCombos).
    // Turning the mod off lets the game bank a retained combo through its
    // normal path the next time it would bank it.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess(GameExe)]
    public sealed class PermanentComboPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "brc.permanentcombo";
        public const string PluginName = "PermanentCombo";
        public const string PluginVersion = "1.0.0";

        private const string GameExe = "Bomb Rush Cyberfunk.exe";

        private const string Section = "Permanent Combo";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> EnabledConfig;
        internal static ConfigEntry<KeyboardShortcut> ToggleKeyConfig;
        internal static ConfigEntry<KeyboardShortcut> ResetKeyConfig;
        internal static ConfigEntry<bool> AllowManualResetConfig;
        internal static ConfigEntry<bool> PreserveMultiplierConfig;
        internal static ConfigEntry<bool> PauseDuringEncountersConfig;
        internal static ConfigEntry<bool> RecordRetainedCombosConfig;

        internal static bool RuntimeEnabled;

        private Harmony harmony;
        private string toastText;
        private float toastUntil;

        internal static bool PreserveMultiplier
        {
            // These fallbacks match the bound defaults, so a patch that runs before Awake binds
            // the config sees the same values.
            get { return PreserveMultiplierConfig == null || PreserveMultiplierConfig.Value; }
        }

        internal static bool PauseDuringEncounters
        {
            get { return PauseDuringEncountersConfig == null || PauseDuringEncountersConfig.Value; }
        }

        internal static bool RecordRetainedCombos
        {
            // This defaults to false, the same as its config entry, so records stay protected when
            // no config is bound.
            get { return RecordRetainedCombosConfig != null && RecordRetainedCombosConfig.Value; }
        }

        private void Awake()
        {
            Log = Logger;

            EnabledConfig = Config.Bind(Section, "Enabled", true,
                "Mod is on when the game starts.");
            ToggleKeyConfig = Config.Bind(Section, "ToggleKey",
                new KeyboardShortcut(KeyCode.F8),
                "Key to turn the mod on/off.");
            ResetKeyConfig = Config.Bind(Section, "ResetKey",
                new KeyboardShortcut(KeyCode.F7),
                "Key to reset your current combo.");
            AllowManualResetConfig = Config.Bind(Section, "AllowManualReset", true,
                "Allow the reset key.");
            PreserveMultiplierConfig = Config.Bind(Section, "PreserveMultiplier", true,
                "Keep the combo multiplier while idle.");
            PauseDuringEncountersConfig = Config.Bind(Section, "PauseDuringEncounters", true,
                "Use normal combo rules during challenges.");
            RecordRetainedCombosConfig = Config.Bind(Section, "RecordRetainedCombos", false,
                "Let kept combos count toward your highest-combo record.");

            RuntimeEnabled = EnabledConfig.Value;
            // Config edits and the hotkey both go through SetEnabled, so RuntimeEnabled has a
            // single writer path.
            EnabledConfig.SettingChanged += (_, __) => SetEnabled(EnabledConfig.Value, "config");

            harmony = new Harmony(PluginGuid);
            // Loading continues with fewer than TotalPatches installed. The log line reports how
            // many took effect.
            int applied = ComboPatches.Apply(harmony, Log);
            Log.LogInfo(string.Format("{0} {1} loaded: {2}/{3} patches applied. ",
                PluginName, PluginVersion, applied, ComboPatches.TotalPatches)
                + string.Format("Enabled={0}, ToggleKey={1}, ResetKey={2}, ",
                    RuntimeEnabled, ToggleKeyConfig.Value, ResetKeyConfig.Value)
                + string.Format("AllowManualReset={0}, PreserveMultiplier={1}, ",
                    AllowManualResetConfig.Value, PreserveMultiplierConfig.Value)
                + string.Format("PauseDuringEncounters={0}, RecordRetainedCombos={1}",
                    PauseDuringEncountersConfig.Value, RecordRetainedCombosConfig.Value));
        }

        private void Update()
        {
            // The toggle is checked before the reset, so both keys pressed in one frame apply in
            // that order.
            if (ToggleKeyConfig != null && ToggleKeyConfig.Value.IsDown())
                SetEnabled(!RuntimeEnabled, "hotkey");

            if (AllowManualResetConfig != null && AllowManualResetConfig.Value
                && ResetKeyConfig != null && ResetKeyConfig.Value.IsDown())
            {
                string toast = ComboPatches.ResetCurrentCombo();
                if (toast != null)
                    Toast(toast);
            }

            // Runs every frame after the hotkeys, so a reset made this frame is seen before any
            // challenge banking.
            ComboPatches.OnFrame();
        }

        private void SetEnabled(bool value, string source)
        {
            // An unchanged value returns early, so re-saving the config does not log or toast
            // again.
            if (RuntimeEnabled == value)
                return;
            RuntimeEnabled = value;
            string text = "PermanentCombo " + (value ? "ON" : "OFF");
            Log.LogInfo(text + " (via " + source + ")"
                + (value ? "" :
                    ": normal combo rules apply again; a retained combo banks the next time the game would bank it."));
            Toast(text);
        }

        private void Toast(string text)
        {
            toastText = text;
            // Unscaled time keeps the toast on screen for 2 real seconds even when the game's time
            // scale is changed or paused.
            toastUntil = Time.unscaledTime + 2f;
        }

        private void OnGUI()
        {
            if (toastText == null || Time.unscaledTime > toastUntil)
                return;
            GUI.Label(new Rect(20f, 50f, 500f, 30f), toastText);
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this plugin's Harmony id.
            if (harmony != null)
                harmony.UnpatchSelf();
        }
    }

    internal static partial class ComboPatches
    {
        internal const int TotalPatches = 2;

        // AccessTools field refs, resolved in Apply before any patch is installed.
        private static ManualLogSource log;
        private static AccessTools.FieldRef<Player, bool> isAIRef;
        private static AccessTools.FieldRef<Player, float> baseScoreRef;
        private static AccessTools.FieldRef<Player, float> scoreMultiplierRef;
        private static AccessTools.FieldRef<WorldHandler, Encounter> currentEncounterRef;

        // The player whose landing we are currently suppressing. Single
        // threaded (main thread only), so plain statics are enough.
        private static Player retainedPlayer;

        // True while a bank that originated from a retained combo is running:
        // SetHighestCombo is skipped for the duration.
        private static bool suppressRecord;
        /// <summary>
        /// This snapshot of the stage record is taken when a guard begins and is put back when the
        /// guard ends.
        /// </summary>
        private static StageProgress guardedProgress;
        private static float guardedHighestCombo;

        // Set when the LandCombo patch fails, so OnFrame stays inert.
        private static bool landComboPatched;

        // Shared guard so one bad frame cannot spam thousands of log lines.
        private static bool exceptionLogged;

        internal static int Apply(Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            try
            {
                // All four refs must resolve before any patch goes in. The patches and helpers
                // call these refs without null checks, so a partial set returns 0 with nothing
                // patched.
                isAIRef = AccessTools.FieldRefAccess<Player, bool>("isAI");
                baseScoreRef = AccessTools.FieldRefAccess<Player, float>("baseScore");
                scoreMultiplierRef = AccessTools.FieldRefAccess<Player, float>("scoreMultiplier");
                currentEncounterRef = AccessTools.FieldRefAccess<WorldHandler, Encounter>("currentEncounter");
            }
            catch (Exception e)
            {
                log.LogError("Could not resolve required game fields (game update changed them?). "
                    + "No patches applied; the game runs unmodified. Details: " + e);
                return 0;
            }

            int applied = 0;
            if (TryPatch(harmony, typeof(StageProgress), "SetHighestCombo",
                         new[] { typeof(float) }, "SetHighestCombo_Prefix", null))
                applied++;
            else
                log.LogWarning("SetHighestCombo patch failed; records are still protected by the snapshot/restore guard.");

            // landComboPatched gates both OnFrame and ResetCurrentCombo, so the hotkey and
            // challenge handling do nothing without this patch.
            landComboPatched = TryPatch(harmony, typeof(Player), "LandCombo",
                Type.EmptyTypes, "LandCombo_Prefix", "LandCombo_Finalizer");
            if (landComboPatched)
                applied++;
            else
                log.LogWarning("Without the LandCombo patch, combos end normally (mod has no effect).");

            return applied;
        }

        private static bool TryPatch(Harmony harmony, Type type, string methodName, Type[] args,
                                     string prefix, string finalizer)
        {
            string label = type.Name + "." + methodName;
            try
            {
                // DeclaredMethod matches only methods declared on the type itself, not inherited
                // ones.
                MethodInfo original = AccessTools.DeclaredMethod(type, methodName, args);
                if (original == null)
                {
                    log.LogError("Patch FAILED: " + label + " not found in Assembly-CSharp.");
                    return false;
                }
                harmony.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(ComboPatches), prefix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(ComboPatches), finalizer));
                log.LogInfo("Patched " + label + " (prefix" + (finalizer != null ? " + finalizer" : "") + ").");
                return true;
            }
            catch (Exception e)
            {
                log.LogError(string.Format("Patch FAILED: {0}: {1}", label, e));
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static bool IsLocalHuman(Player p)
        {
            return p != null && !isAIRef(p);
        }

        private static bool ShouldRetainNow()
        {
            if (!PermanentComboPlugin.RuntimeEnabled)
                return false;
            if (PermanentComboPlugin.PauseDuringEncounters && EncounterActive())
                return false;
            return true;
        }

        private static bool IsRetained(Player p)
        {
            // The IsComboing check keeps a stale retainedPlayer from counting as retained after
            // its combo has ended some other way.
            return p != null && retainedPlayer == p && p.IsComboing();
        }

        // Fold the multiplier into the base so the retained combo keeps its
        // value with the multiplier reset to 1.
        private static void FoldMultiplier(Player p)
        {
            float multiplier = scoreMultiplierRef(p);
            // A multiplier of 1 or less has nothing to fold. For example, base 200 x 3 becomes
            // base 600 x 1.
            if (multiplier <= 1f)
                return;
            float folded = baseScoreRef(p) * multiplier;
            // Overflow, NaN or a non-positive product leaves both fields untouched rather than
            // corrupting the score.
            if (float.IsNaN(folded) || float.IsInfinity(folded) || folded <= 0f)
                return;
            baseScoreRef(p) = folded;
            scoreMultiplierRef(p) = 1f;
        }

        private static void BeginRecordGuard()
        {
            // suppressRecord is set even if the save lookup below fails or returns null, so the
            // SetHighestCombo prefix still blocks the write when no snapshot exists.
            suppressRecord = true;
            guardedProgress = null;
            try
            {
                StageProgress progress = Core.Instance?.SaveManager?.CurrentSaveSlot?.GetCurrentStageProgress();
                if (progress != null)
                {
                    guardedProgress = progress;
                    guardedHighestCombo = progress.highestCombo;
                }
            }
            catch (Exception e)
            {
                ReportOnce("BeginRecordGuard", e);
            }
        }

        private static void EndRecordGuard()
        {
            // The finalizer runs after every LandCombo call, so this is a no-op unless a guard was
            // begun.
            if (!suppressRecord && guardedProgress == null)
                return;
            suppressRecord = false;
            StageProgress progress = guardedProgress;
            guardedProgress = null;
            if (progress == null)
                return;
            // Restoring only on a change covers record writes that bypass the SetHighestCombo
            // prefix, or that happen when that patch failed to install.
            if (progress.highestCombo != guardedHighestCombo)
            {
                // The record changed during the guarded bank: restore the snapshot.
                log.LogInfo(string.Format(
                    "Highest-combo record restored to {0:0} (the game tried to set {1:0} from a retained combo).",
                    guardedHighestCombo, progress.highestCombo));
                progress.highestCombo = guardedHighestCombo;
            }
        }

        private static void ReportOnce(string where, Exception e)
        {
            if (exceptionLogged)
                return;
            // The flag is never reset, so only the first exception from any patch or helper is
            // logged for the rest of the session.
            exceptionLogged = true;
            log?.LogError(string.Format("Exception in {0} (further exceptions suppressed): {1}", where, e));
        }

        // ---------------------------------------------------------------
        // Patches
        // ---------------------------------------------------------------

        // Prefix on Player.LandCombo. Returning true when we do not retain
        // runs the full original, so the game's banking path is untouched.
        private static bool LandCombo_Prefix(Player __instance)
        {
            try
            {
                // AI players, and calls made with no active combo, always run the original
                // unchanged.
                if (!IsLocalHuman(__instance) || !__instance.IsComboing())
                    return true;

                if (ShouldRetainNow())
                {
                    // Keep the combo alive instead of landing it.
                    __instance.RefillComboTimeOut();
                    // With PreserveMultiplier off, the fold repeats on every suppressed landing,
                    // so any multiplier gained since the last landing is also folded into the
                    // base.
                    if (!PermanentComboPlugin.PreserveMultiplier)
                        FoldMultiplier(__instance);
                    // First time we start keeping this combo: leave a breadcrumb
                    // in the log so manual play-testing has something to grep.
                    if (retainedPlayer != __instance)
                    {
                        retainedPlayer = __instance;
                        log.LogInfo(string.Format("Combo retained (base {0:0} x {1:0}).",
                            baseScoreRef(__instance), scoreMultiplierRef(__instance)));
                    }
                    return false; // skip the original: do not bank
                }

                // About to bank a retained combo through the normal path.
                if (IsRetained(__instance) && !PermanentComboPlugin.RecordRetainedCombos)
                {
                    // The guard opened here is closed by LandCombo_Finalizer, which Harmony runs
                    // even when the original throws, so suppressRecord cannot stay set after this
                    // call.
                    BeginRecordGuard();
                    log.LogInfo($"Banking retained combo ({baseScoreRef(__instance) * scoreMultiplierRef(__instance):0}) "
                        + "without updating the highest-combo record (RecordRetainedCombos = false).");
                }
            }
            catch (Exception e)
            {
                ReportOnce("LandCombo prefix", e);
            }
            return true;
        }

        // Finalizer on Player.LandCombo: ends the record guard and forgets the
        // retained player once its combo has been banked.
        private static Exception LandCombo_Finalizer(Player __instance, Exception __exception)
        {
            try
            {
                EndRecordGuard();

                // Tracking is dropped only if the combo really ended. If it is still going, the
                // player stays marked as retained.
                if (__instance != null && retainedPlayer == __instance && !__instance.IsComboing())
                    retainedPlayer = null;
            }
            catch (Exception e)
            {
                ReportOnce("LandCombo finalizer", e);
            }
            // Returning the captured exception rethrows whatever the original threw, so game
            // errors are not swallowed.
            return __exception;
        }

        // Prefix on StageProgress.SetHighestCombo(float).
        private static bool SetHighestCombo_Prefix()
        {
            // Returning false skips the game's record write, but only while a guard is open.
            return !suppressRecord;
        }

        // Banks a retained combo when a challenge starts.
        internal static void OnFrame()
        {
            if (!landComboPatched)
                return;
            try
            {
                Player retained = retainedPlayer;
                if (retained == null)
                {
                    retainedPlayer = null;
                    return;
                }
                if (!retained.IsComboing())
                {
                    retainedPlayer = null;
                    return;
                }
                // A retained combo is banked only when the pause option is on and a challenge is
                // active. Otherwise it is kept as is.
                if (!PermanentComboPlugin.PauseDuringEncounters || !EncounterActive())
                    return;

                // A challenge started while a combo was being kept: bank it so
                // the challenge grades a clean combo instead of one carried in.
                log.LogInfo("Challenge started: banking the retained combo so the challenge starts clean.");
                // This call re-enters LandCombo_Prefix, where ShouldRetainNow is now false because
                // a challenge is active. The prefix then falls through to the normal banking path,
                // with the record guard if RecordRetainedCombos is off, and the finalizer clears
                // retainedPlayer once the combo has ended.
                retained.LandCombo();
            }
            catch (Exception e)
            {
                ReportOnce("OnFrame", e);
            }
        }

        // Manual escape hatch: discard the current (including retained)
        // combo without writing anything to saves or the record. Returns a
        // toast string, or null when nothing happens.
        internal static string ResetCurrentCombo()
        {
            if (!landComboPatched)
                return null;
            try
            {
                WorldHandler world = WorldHandler.instance;
                if (world == null)
                    return null;
                Player p = world.GetCurrentPlayer();
                if (!IsLocalHuman(p))
                    return null;

                // Reset is refused during any challenge, even when PauseDuringEncounters is off.
                if (EncounterActive())
                    return "PermanentCombo: reset is disabled during challenges";
                if (!p.IsComboing())
                    return "PermanentCombo: no combo to reset";

                // The finally block clears suppressRecord and restores the snapshot even if
                // DropCombo throws.
                BeginRecordGuard();
                try
                {
                    p.DropCombo();
                }
                finally
                {
                    EndRecordGuard();
                }
                // DropCombo has ended the combo, so the player no longer counts as retained.
                if (retainedPlayer == p)
                    retainedPlayer = null;
                log.LogInfo("Combo reset by hotkey (discarded, no record written).");
                return "PermanentCombo: combo reset";
            }
            catch (Exception e)
            {
                ReportOnce("ResetCurrentCombo", e);
                return null;
            }
        }
    }
}
