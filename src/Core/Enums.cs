/*
 * Option values chosen in ModConfig: when the mass repair is active, how it sounds, what a swing
 * costs and how pieces are found.
 */
namespace MassFixStructure.Core
{
    public enum ActivationMode { Always, HoldModifierKey }

    public enum SoundMode { Single, PerPieceSmoke }

    public enum CostMode { Free, Flat, PerPieceScaled }

    public enum RepairMode { ConnectedStructure, Radius }
}
