using Reptile;

namespace PermanentCombo
{
    internal static partial class ComboPatches
    {
        // A challenge is active while the world has a current encounter.
        private static bool EncounterActive()
        {
            WorldHandler world = WorldHandler.instance;
            return world != null && currentEncounterRef(world) != null;
        }
    }
}
