/*
 * Each test builds its own World in a using block, places pieces, then swings or hits with the
 * hammer and compares the pieces' health. Results are checked in the order the pieces were placed.
 * Settings are changed through the static ModConfig entries, and the runner is reached through the
 * static MassRepairRunner.Instance. Because that state is shared across tests, the assembly
 * attribute runs the tests one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using MassFixStructure.Configuration;
using MassFixStructure.Core;
using MassFixStructure.Example;
using MassFixStructure.Network;
using UnityEngine;
using Xunit;

// The tests share the host's static state: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MassFixStructure.Tests
{
    public class PluginTests
    {
        // A wall of five pieces at x = 0..8, health 50, and one more at x = 20, apart from it.
        private static List<WearNTear> Wall(World world, long owner = 1L) =>
            new[] { 0f, 2f, 4f, 6f, 8f, 20f }.Select(x => world.Place(x, 50f, owner)).ToList();

        /// <summary>
        /// Health values come back in the order of the given pieces, so whole arrays can be
        /// compared position by position.
        /// </summary>
        private static float[] Healths(World world, IEnumerable<WearNTear> pieces) => pieces.Select(world.Health).ToArray();

        /// <summary>
        /// The five joined pieces reach full health, while the detached piece at x = 20 keeps 50.
        /// </summary>
        private static readonly float[] WallRepaired = { 100f, 100f, 100f, 100f, 100f, 50f };
        /// <summary>
        /// Only index 2, the hovered piece at x = 4, is restored, which is what a plain repair
        /// does.
        /// </summary>
        private static readonly float[] OnlyHoveredRepaired = { 50f, 50f, 100f, 50f, 50f, 50f };

        [Fact]
        public void LoadPatchesTheSwingAndUnloadRestoresVanillaRepair()
        {
            using var world = new World();
            var pieces = Wall(world);
            // The plugin's GameObject carries the runner, and the static Instance points at that
            // same component.
            Assert.Same(MassRepairRunner.Instance, world.Plugin.GetComponent<MassRepairRunner>());

            // Once the plugin object is destroyed, a swing falls back to repairing only the
            // hovered piece, with the game's own message.
            Object.Destroy(world.Plugin);
            world.Swing(pieces[2]);

            Assert.Equal(OnlyHoveredRepaired, Healths(world, pieces));
            Assert.Equal("$piece_woodwall $msg_repaired", world.Player.m_lastMessage);
        }

        [Fact]
        public void SwingRepairsTheDamagedStructureOverFrames()
        {
            using var world = new World();
            var pieces = Wall(world);
            world.Hit(pieces[2]);
            // The run is still going right after the hit, so the repair spreads over frames until
            // Swing finishes it.
            Assert.True(MassRepairRunner.Instance!.IsRunning);

            world.Swing(pieces[2]);

            Assert.Equal(WallRepaired, Healths(world, pieces));
            // With stamina and durability starting at 100, the whole swing costs 10 stamina and 1
            // durability once, not once per piece.
            Assert.Equal(90f, world.Player.m_stamina);
            Assert.Equal(99f, world.Hammer.m_durability);
            Assert.Equal("MassFix: Repaired 5 pieces", world.Player.m_lastMessage);
        }

        /// <summary>
        /// Each row changes one setting before a swing on index 2. SearchRadius 3 reaches x = 2, 4
        /// and 6, which gives 3. Radius mode also takes in the detached piece at x = 20, which
        /// gives 6. A limit of one visited node, a disabled mod, or a modifier key that is not held
        /// leaves only the hovered piece, which gives 1.
        /// </summary>
        [Theory]
        [InlineData("MaxRepairsPerSwing", 2, 2)]
        [InlineData("SearchRadius", 3f, 3)]
        [InlineData("Mode", RepairMode.Radius, 6)]
        [InlineData("MaxSearchVisitedNodes", 1, 1)]
        [InlineData("ModEnabled", false, 1)]
        [InlineData("Activation", ActivationMode.HoldModifierKey, 1)]
        public void EachSettingChangesWhatASwingRepairs(string setting, object value, int repaired)
        {
            using var world = new World();
            var pieces = Wall(world);
            ((dynamic)typeof(ModConfig).GetProperty(setting)!.GetValue(null)!).Value = (dynamic)value;

            world.Swing(pieces[2]);

            // A piece counts as repaired when its health reads exactly 100.
            Assert.Equal(repaired, Healths(world, pieces).Count(h => h == 100f));
        }

        [Fact]
        public void ModifierKeyHeldLetsTheMassRepairRun()
        {
            using var world = new World();
            var pieces = Wall(world);
            ModConfig.Activation.Value = ActivationMode.HoldModifierKey;
            // Marks the configured modifier key as held for the swing. It is cleared right after,
            // so no later test sees it held.
            Input.s_held.Add(ModConfig.ModifierKey.Value);

            world.Swing(pieces[2]);
            Input.s_held.Clear();

            Assert.Equal(WallRepaired, Healths(world, pieces));
        }

        [Theory]
        [InlineData(CostMode.Free, SoundMode.PerPieceSmoke, false, 100f, 100f, 5)]
        [InlineData(CostMode.Flat, SoundMode.Single, true, 90f, 99f, 1)]
        [InlineData(CostMode.PerPieceScaled, SoundMode.Single, true, 86f, 98.6f, 1)]
        public void SwingIsChargedAndShownByMode(CostMode cost, SoundMode sound, bool hud, float stamina, float durability, int effects)
        {
            using var world = new World();
            var pieces = Wall(world);
            ModConfig.Cost.Value = cost;
            ModConfig.SoundMode.Value = sound;
            ModConfig.ShowHudNotification.Value = hud;

            world.Swing(pieces[2]);

            Assert.Equal(stamina, world.Player.m_stamina, 3);
            Assert.Equal(durability, world.Hammer.m_durability, 3);
            Assert.Equal(effects, pieces.Sum(p => p.GetComponent<Piece>()!.m_placeEffect.m_created.Count));
            // With the HUD notice off, the swing leaves no message at all.
            Assert.Equal(hud ? "MassFix: Repaired 5 pieces" : null, world.Player.m_lastMessage);
        }

        [Theory]
        [InlineData("dedicated server")]
        [InlineData("outside build mode")]
        [InlineData("ward denies")]
        [InlineData("no tool")]
        public void PluginStandsAsideForTheVanillaRepair(string situation)
        {
            using var world = new World();
            var pieces = Wall(world);
            // Each case removes one condition, then Repair is called directly on the hovered
            // piece. The plugin must leave that call to the plain single-piece repair.
            switch (situation)
            {
                case "dedicated server": world.Local.m_dedicated = true; break;
                case "outside build mode": world.Player.m_placeMode = false; break;
                // The ward sits at x = 4 with radius 1, so it covers only the hovered piece.
                case "ward denies": world.Add<Piece>(new Vector3(4f, 0f, 0f)).gameObject.AddComponent<PrivateArea>().m_radius = 1f; break;
                case "no tool": world.Player.m_rightItem = null; break;
            }

            world.Player.m_hoveringPiece = pieces[2].GetComponent<Piece>();
            world.Player.Repair(world.Player.m_rightItem, world.Player.m_hoveringPiece);

            Assert.Equal(OnlyHoveredRepaired, Healths(world, pieces));
        }

        [Fact]
        public void PluginStandsAsideWithNothingHoveredOrNoWearNTear()
        {
            using var world = new World();
            var pieces = Wall(world);
            // The first call passes no piece. The second passes a bare Piece at x = 3 that has no
            // WearNTear.
            world.Player.Repair(world.Hammer, null);
            world.Player.m_hoveringPiece = world.Add<Piece>(new Vector3(3f, 0f, 0f));
            world.Player.Repair(world.Hammer, world.Player.m_hoveringPiece);

            Assert.All(Healths(world, pieces), h => Assert.Equal(50f, h));
            // Neither call starts a run.
            Assert.False(MassRepairRunner.Instance!.IsRunning);
        }

        [Theory]
        [InlineData("no station", "$msg_missingstation")]
        [InlineData("tool about to break", "$msg_toolbroken")]
        [InlineData("nothing damaged", "$piece_woodwall $msg_doesnotneedrepair")]
        [InlineData("run going", null)]
        public void SwingIsRefused(string situation, string? message)
        {
            using var world = new World();
            var pieces = Wall(world);
            switch (situation)
            {
                // The workbench is moved to x = 100, out of reach of the wall.
                case "no station": world.Workbench.transform.position = new Vector3(100f, 0f, 0f); break;
                case "tool about to break": world.Hammer.m_durability = 1f; break;
                case "nothing damaged": pieces.ForEach(p => p.Repair()); break;
                // A first hit starts a run, and the measured second hit is then refused with no
                // message.
                case "run going": world.Hit(pieces[0]); break;
            }
            var before = Healths(world, pieces);
            float stamina = world.Player.m_stamina;
            // The message is cleared so that only what the refused hit says is compared.
            world.Player.m_lastMessage = null;

            world.Hit(pieces[2]);

            Assert.Equal(before, Healths(world, pieces));
            Assert.Equal(stamina, world.Player.m_stamina);
            Assert.Equal(message, world.Player.m_lastMessage);
        }

        [Fact]
        public void TraversalWalksThroughHealthyPiecesAndSkipsWardedAndStationlessOnes()
        {
            using var world = new World();
            ModConfig.Mode.Value = RepairMode.Radius;
            ModConfig.SearchRadius.Value = 40f;
            // The piece at x = 2 is already at full health, so the walk can pass through it.
            var pieces = new[] { 0f, 2f, 4f, 6f, 28f }.Select(x => world.Place(x, x == 2f ? 100f : 50f)).ToList();
            // This ward belongs to creator 99 rather than owner 1 and covers the piece at x = 6.
            var ward = world.Add<Piece>(new Vector3(6f, 0f, 0f));
            ward.m_creator = 99L;
            ward.gameObject.AddComponent<PrivateArea>().m_radius = 1f;

            world.Swing(pieces[0]);
            // With radius 40, x = 0, 2 and 4 end at 100 and the warded x = 6 stays at 50. The x =
            // 28 piece also stays at 50 even though it is within the radius, which the test name
            // puts down to having no station.
            Assert.Equal(new[] { 100f, 100f, 100f, 50f, 50f }, Healths(world, pieces));

            ModConfig.Mode.Value = RepairMode.ConnectedStructure;
            ModConfig.RequireWorkbench.Value = false;
            world.Workbench.transform.position = new Vector3(100f, 0f, 0f);
            // With no workbench needed, the new piece at x = -2 joins the structure at x = 0 and
            // is repaired, while the ward still blocks x = 6.
            pieces.Add(world.Place(-2f, 50f));
            world.Swing(pieces[0]);
            Assert.Equal(new[] { 100f, 100f, 100f, 50f, 50f, 100f }, Healths(world, pieces));
        }
    }
}
