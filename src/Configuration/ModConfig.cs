/*
 * Holds every plugin setting as a static config entry, bound once by Initialize from a BepInEx
 * config file. Other code reads an entry's Value at the moment it needs it, so a changed value
 * takes effect on the next swing, as the tests do by assigning Value directly. The entries fall
 * into four sections: General for activation and search mode, Limits for how far and how much one
 * swing reaches, Cost for what a swing charges, and Feedback for sound, HUD and tool protection.
 */
using BepInEx.Configuration;
using UnityEngine;
using MassFixStructure.Core;

namespace MassFixStructure.Configuration
{
    public static class ModConfig
    {
        /// <summary>
        /// Every entry is null until Initialize runs, so reading a setting earlier throws
        /// NullReferenceException. The private setters make Initialize the only place that replaces
        /// an entry, while each entry's Value stays writable.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
        public static ConfigEntry<ActivationMode> Activation { get; private set; } = null!;
        public static ConfigEntry<KeyCode> ModifierKey { get; private set; } = null!;
        public static ConfigEntry<int> MaxRepairsPerSwing { get; private set; } = null!;
        public static ConfigEntry<float> SearchRadius { get; private set; } = null!;
        public static ConfigEntry<bool> RequireWorkbench { get; private set; } = null!;
        public static ConfigEntry<RepairMode> Mode { get; private set; } = null!;
        public static ConfigEntry<int> MaxSearchVisitedNodes { get; private set; } = null!;
        public static ConfigEntry<CostMode> Cost { get; private set; } = null!;
        public static ConfigEntry<float> PerPieceStaminaRatio { get; private set; } = null!;
        public static ConfigEntry<float> PerPieceDurabilityRatio { get; private set; } = null!;
        public static ConfigEntry<SoundMode> SoundMode { get; private set; } = null!;
        public static ConfigEntry<bool> ShowHudNotification { get; private set; } = null!;
        public static ConfigEntry<bool> PreventToolBreak { get; private set; } = null!;

        /// <summary>
        /// Must run before anything reads a setting; the third argument of each Bind is the default
        /// that the entry holds when nothing else sets it.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            ModEnabled = config.Bind("General", "ModEnabled", true, "Repair the damaged pieces of a whole structure with one hammer swing.");
            Activation = config.Bind("General", "Activation", ActivationMode.Always, "Always, or only while the modifier key is held.");
            ModifierKey = config.Bind("General", "ModifierKey", KeyCode.LeftShift, "The key to hold when Activation is HoldModifierKey.");
            // The ConnectedStructure default spreads from the hovered piece to neighbours standing
            // close to it, still bounded by SearchRadius; Radius takes every piece in range at
            // once, nearest first.
            Mode = config.Bind("General", "Mode", RepairMode.ConnectedStructure, "ConnectedStructure walks the pieces joined to the hovered one; Radius takes every piece in range.");
            // Counts pieces put on the repair list, not pieces that end up changed, so a list of
            // 200 may repair fewer if some were healed in the meantime.
            MaxRepairsPerSwing = config.Bind("Limits", "MaxRepairsPerSwing", 200, "The most pieces repaired by one swing.");
            SearchRadius = config.Bind("Limits", "SearchRadius", 30f, "How far from the hovered piece pieces are repaired, in metres.");
            RequireWorkbench = config.Bind("Limits", "RequireWorkbench", true, "Only repair pieces whose crafting station is in range.");
            // Counts every piece taken from the search queue, damaged or not, so it bounds the
            // work on a large intact structure where MaxRepairsPerSwing would never be reached.
            MaxSearchVisitedNodes = config.Bind("Limits", "MaxSearchVisitedNodes", 2000, "The most pieces looked at by one search.");
            Cost = config.Bind("Cost", "Cost", CostMode.Flat, "Free, Flat (one swing's stamina and durability) or PerPieceScaled.");
            // The runner multiplies the base cost by this ratio for each piece beyond the first: a
            // swing costing 10 stamina that repairs 11 pieces costs 10 + 10 × 0.1 × 10 = 20 at the
            // default.
            PerPieceStaminaRatio = config.Bind("Cost", "PerPieceStaminaRatio", 0.1f, "With PerPieceScaled, the part of a swing's stamina added for each further piece.");
            PerPieceDurabilityRatio = config.Bind("Cost", "PerPieceDurabilityRatio", 0.1f, "With PerPieceScaled, the part of a swing's durability added for each further piece.");
            // Single plays the effect once at the hovered piece before any repair runs;
            // PerPieceSmoke plays it only at pieces whose repair actually changed their health.
            SoundMode = config.Bind("Feedback", "SoundMode", Core.SoundMode.Single, "Single plays the place effect once; PerPieceSmoke at each repaired piece.");
            ShowHudNotification = config.Bind("Feedback", "ShowHudNotification", true, "Show how many pieces were repaired.");
            PreventToolBreak = config.Bind("Feedback", "PreventToolBreak", true, "Refuse to swing a tool that is about to break.");
        }
    }
}
