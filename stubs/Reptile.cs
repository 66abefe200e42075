// Stand-in for the game's own code (namespace Reptile): a player's combo with its timeout, banking
// into the score and the stage's highest-combo record, the save slot and the world's current
// player and challenge. The host's part (tests, example) drives it.
using System;
using System.Runtime.CompilerServices;

namespace Reptile
{
    public class Player
    {
        public const float ComboTimeOutSeconds = 1f;

        public bool isAI;
        public float baseScore;
        public float scoreMultiplier;
        public float score;
        public float comboTimeOut;

        public bool IsComboing() => baseScore > 0f;

        public void RefillComboTimeOut()
        {
            comboTimeOut = ComboTimeOutSeconds;
        }

        // For the host: a trick worth the given points.
        public void DoTrick(float points)
        {
            baseScore += points;
            scoreMultiplier += 1f;
            RefillComboTimeOut();
        }

        // For the host: time passes, and the game lands the combo whose timeout runs out.
        public void RunComboTimeOut(float seconds)
        {
            comboTimeOut = Math.Max(0f, comboTimeOut - seconds);
            if (comboTimeOut <= 0f && IsComboing())
                LandCombo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LandCombo()
        {
            float combo = baseScore * scoreMultiplier;
            score += combo;
            Core.Instance?.SaveManager?.CurrentSaveSlot?.GetCurrentStageProgress()?.SetHighestCombo(combo);
            DropCombo();
        }

        public void DropCombo()
        {
            baseScore = 0f;
            scoreMultiplier = 0f;
            comboTimeOut = 0f;
        }
    }

    public class StageProgress
    {
        public float highestCombo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHighestCombo(float combo)
        {
            if (combo > highestCombo)
                highestCombo = combo;
        }
    }

    public class Core
    {
        public static Core Instance;
        public SaveManager SaveManager;
    }

    public class SaveManager
    {
        public SaveSlot CurrentSaveSlot;
    }

    public class SaveSlot
    {
        public StageProgress stageProgress;

        public StageProgress GetCurrentStageProgress() => stageProgress;
    }

    public class WorldHandler
    {
        public static WorldHandler instance;
        public Encounter currentEncounter;
        public Player currentPlayer;

        public Player GetCurrentPlayer() => currentPlayer;
    }

    // A challenge; null as the world's current encounter while none runs.
    public class Encounter
    {
    }
}
