/*
 * Runs a small demo: builds a World, places a wall of five damaged pieces and one piece apart,
 * prints each piece's owner and health, swings once at the middle wall piece, then prints them
 * again with stamina, hammer durability and the HUD text. The multiplayer argument makes the local
 * side a client, owning every second wall piece.
 */
using System;
using System.Linq;
using MassFixStructure.Example;

bool multiplayer = args.Contains("multiplayer");
using var world = new World(multiplayer);

// A wall of five damaged pieces, and one damaged piece standing apart from it.
var pieces = Enumerable.Range(0, 5).Select(i => world.Place(i * 2f, 40f + i * 10f, multiplayer && i % 2 == 1 ? world.Local.m_uid : 1L)).ToList();
pieces.Add(world.Place(20f, 30f));

void Print(string when)
{
    Console.WriteLine(when);
    foreach (var wnt in pieces)
    {
        var zdo = wnt.GetComponent<ZNetView>()!.GetZDO()!;
        // A ZDO owned by the local side is labelled client or host depending on the mode; every
        // other owner is printed as server.
        string owner = zdo.m_owner == world.Local.m_uid ? (multiplayer ? "client" : "host") : "server";
        Console.WriteLine($"  piece at x={wnt.transform.position.x,2}: owner {owner}, health {world.Health(wnt)}/{wnt.m_health}" +
                          (multiplayer ? $", client's health visual {wnt.m_healthVisual:P0}" : ""));
    }
}

Print(multiplayer ? "Before the swing (client of a dedicated server that has the plugin):" : "Before the swing:");
world.Swing(pieces[2]);
Print("After one swing at the piece at x=4:");
Console.WriteLine($"Stamina: {world.Player.m_stamina}, hammer durability: {world.Hammer.m_durability}");
Console.WriteLine($"HUD: {world.Player.m_lastMessage}");
