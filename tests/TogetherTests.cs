/*
 * Checks that golf cart state stays the same for a host and joined clients: rear seats taken and
 * freed, headlight stuns, the tow hitch, synced host settings and the golf bag seen by a late
 * joiner. Every test starts a host Peer, joins clients from it, drives them with text commands and
 * compares the lines each peer prints, so one peer's action is verified on all peers. Line
 * requires exactly one matching line in a show dump, and Pos turns a line's position into a
 * Vector3 for distance and direction math.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Xunit;

namespace GolfCart.Tests;

public class TogetherTests
{
    /// <summary>
    /// Single throws if zero or several lines match, so a duplicated trigger or vehicle line fails
    /// the test.
    /// </summary>
    private static string Line(List<string> show, string text) => show.Single(l => l.Contains(text));

    private static Vector3 Pos(string line)
    {
        float[] v = Peer.Position(line);
        return new Vector3(v[0], v[1], v[2]);
    }

    [Fact]
    public void Rear_seat_goes_to_one_player_and_is_freed_on_leave_or_walking_off()
    {
        using var host = Peer.Host();
        host.Until("END", "credits 600", "buy golf cart", "show");
        using var a = host.Join();
        using var b = host.Join();
        a.Until("USE GolfCartRearSeat0", "go 0 0 -24", "wait 0.2", "use GolfCartRearSeat0");
        // Every peer, including the sitter, must see seat 0 taken by the same sitter and seat 1
        // still open; only the others see seat 0 closed.
        foreach (Peer p in new[] { host, a, b })
        {
            List<string> show = p.Until("END", "wait 0.5", "show");
            Assert.EndsWith("sits 1", Line(show, "TRIGGER GolfCartRearSeat0"));
            Assert.Contains("GolfCartRearSeat1 open", Line(show, "TRIGGER GolfCartRearSeat1"));
            if (p != a) Assert.Contains("GolfCartRearSeat0 closed", Line(show, "TRIGGER GolfCartRearSeat0"));
        }
        a.Until("LEFT", "leave");
        foreach (Peer p in new[] { host, a, b })
            Assert.Contains("GolfCartRearSeat0 open \"Sit : [E]\" sits -", Line(p.Until("END", "wait 0.5", "show"), "TRIGGER GolfCartRearSeat0"));
        a.Until("USE GolfCartRearSeat0", "use GolfCartRearSeat0");
        Assert.Contains("GolfCartRearSeat0 closed", Line(host.Until("END", "wait 0.5", "show"), "TRIGGER GolfCartRearSeat0"));
        // Walking to 0,0,-30, away from the cart, frees the seat within a second without an
        // explicit leave.
        a.Until("AT", "go 0 0 -30");
        Assert.Contains("GolfCartRearSeat0 open", Line(host.Until("END", "wait 1", "show"), "TRIGGER GolfCartRearSeat0"));
        b.Until("USE GolfCartRearSeat1", "go 0 0 -24", "wait 0.2", "use GolfCartRearSeat1");
        Assert.Contains("GolfCartRearSeat1 closed", Line(host.Until("END", "wait 0.5", "show"), "TRIGGER GolfCartRearSeat1"));
        // Disposing a client must release its seat on the host just as leaving does.
        b.Dispose();
        Assert.Contains("GolfCartRearSeat1 open", Line(host.Until("END", "wait 1", "show"), "TRIGGER GolfCartRearSeat1"));
    }

    [Fact]
    public void Lit_headlights_dazzle_a_facing_giant_and_kiwi_in_sight_once_on_every_player()
    {
        using var host = Peer.Host();
        // The cart sits at 0,0,-40 facing -Z (yaw 180), toward the spawned creatures.
        host.Until("END", "credits 600", "buy golf cart", "wait 0.1", "cart 0 0 -40 180", "show");
        using var client = host.Join();
        // Only the giant at 0,-48 and the kiwi at 1.5,-46 face the cart in sight. The giant at
        // 3,-48 faces away, the wall at -3,1.5,-45 hides the giant behind it, the one at 0,-60 is
        // 20 m off and the Crawler is a different kind.
        host.Until("END", "spawn ForestGiant 0 0 -48 0", "spawn GiantKiwi 1.5 0 -46 0", "spawn ForestGiant 3 0 -48 180",
            "spawn Wall -3 1.5 -45", "spawn ForestGiant -3 0 -48 0", "spawn ForestGiant 0 0 -60 0", "spawn Crawler -1.5 0 -46 0",
            "go 0 0 -38", "time 0.7", "use DriverSeatTrigger", "wait 3", "show");
        string[] expected = { "STUNNED ForestGiant for 1.00", "STUNNED GiantKiwi for 1.00" };
        // After 3 s with lights on, each peer must log exactly these two stuns, sorted so arrival
        // order doesn't matter, which shows each creature is stunned once.
        Assert.Equal(expected, host.All.Where(l => l.StartsWith("STUNNED")).OrderBy(l => l));
        Assert.Equal(expected, client.All.Where(l => l.StartsWith("STUNNED")).OrderBy(l => l));
        Assert.Contains(host.All, l => l.EndsWith("Golf Cart: headlights dazzle a ForestGiant for 1.0 s."));
    }

    [Fact]
    public void Tow_hitch_needs_heavy_scrap()
    {
        // Passing null starts a host in a new directory, with the heavy scrap mod left out.
        using var host = Peer.Host(null, "--without", "heavyscrap");
        List<string> show = host.Until("END", "credits 600", "buy golf cart", "go 0 0 -27", "wait 0.1", "show");
        Assert.Contains("GolfCartHitch closed \"Tow hitch (needs Heavy Scrap)\"", Line(show, "GolfCartHitch"));
    }

    [Fact]
    public void Tow_hitch_pulls_a_heavy_crate_behind_and_lets_go()
    {
        using var host = Peer.Host();
        List<string> show = host.Until("END", "credits 600", "buy golf cart", "spawn HeavyCrate 0 0 -27.8", "go 0 0 -27", "wait 0.1", "show");
        Assert.Contains("open \"Hitch Heavy crate : [E]\"", Line(show, "GolfCartHitch"));
        host.Until("Golf Cart: towing Heavy crate.", "use GolfCartHitch");
        string towed = Line(host.Until("END", "cart 0 0 -14 30", "wait 0.2", "show"), "Heavy crate pos");
        Vector3 crate = Pos(towed);
        // At yaw 30 the cart's forward is (sin 30°, cos 30°) = (0.5, 0.87); 1.5 m behind the cart
        // at 0,-14 the hitch sits at about (-0.75, -15.30). This vector points from the crate to
        // that hitch point.
        Vector3 ahead = new(-1.5f * MathF.Sin(MathF.PI / 6) - crate.X, 0f, -14f - 1.5f * MathF.Cos(MathF.PI / 6) - crate.Z);
        Assert.InRange(ahead.Length(), 1.95f, 2.05f);
        // The crate's yaw must point at the hitch within 2°; adding 540 before the modulo and
        // subtracting 180 wraps the difference into -180..180.
        Assert.InRange((Peer.Number(towed, "yaw") - MathF.Atan2(ahead.X, ahead.Z) * 180f / MathF.PI + 540f) % 360f - 180f, -2f, 2f);
        // A positive dot with the cart's forward means the crate trails the hitch rather than
        // sitting ahead of it.
        Assert.True(Vector3.Dot(ahead, new Vector3(0.5f, 0f, 0.87f)) > 0f);
        Assert.InRange(crate.Y, 0.38f, 0.45f);
        host.Until("Golf Cart: unhitched Heavy crate.", "go 0 0 -17", "wait 1", "use GolfCartHitch");
        Vector3 lying = Pos(Line(host.Until("END", "wait 0.2", "show"), "Heavy crate pos"));
        // Once unhitched the crate must settle where it was, only lowered to rest at height 0.4.
        Assert.True(Vector3.Distance(lying, crate with { Y = 0.4f }) < 0.03f, lying.ToString());
        host.Until("Golf Cart: towing Heavy crate.", "wait 1", "use GolfCartHitch");
        host.Send("menu Tow hitch off");
        // Turning the hitch off in the menu must drop a towed crate on its own within the wait.
        host.WaitFor("Golf Cart: unhitched Heavy crate.", 2);
        host.Until("Golf Cart: towing Heavy crate.", "menu Tow hitch on", "wait 1", "use GolfCartHitch");
        // Picking the crate up also unhitches it, and after the drop the hitch offers to take it
        // again.
        host.Until("Golf Cart: unhitched Heavy crate.", "grab");
        Assert.Contains("open \"Hitch Heavy crate : [E]\"", Line(host.Until("END", "drop", "wait 1", "show"), "GolfCartHitch"));
    }

    [Fact]
    public void Joining_player_gets_the_hosts_settings_and_each_change()
    {
        string dir = Peer.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // The host config sets only the top speed; the client must report it along with the other
        // host values.
        File.WriteAllText(Path.Combine(dir, Peer.Config), "[Cart (host)]\nTop speed = 12\n");
        using var host = Peer.Host(dir);
        using var client = host.Join();
        client.WaitFor("Golf Cart: host settings: top 12 m/s, reverse 4, basket 12, self-righting True");
        host.Send("menu Self-righting off");
        // A menu change on the host is pushed to the already joined client.
        client.WaitFor("Golf Cart: host settings: top 12 m/s, reverse 4, basket 12, self-righting False");
    }

    [Fact]
    public void Joining_player_sees_the_bag_in_the_basket_and_in_the_ship()
    {
        using var host = Peer.Host();
        // The cart is moved to 5,0,-30 at yaw 45 before the client joins, so the client must see
        // the moved state, not a spawn default.
        List<string> before = host.Until("END", "credits 600", "buy golf cart", "wait 0.1", "cart 5 0 -30 45", "show");
        using var client = host.Join();
        List<string> seen = client.Until("END", "wait 0.2", "show");
        Assert.Equal(Pos(Line(before, "VEHICLE")), Pos(Line(seen, "VEHICLE")));
        Assert.Equal(Line(before, "Company golf bag"), Line(seen, "Company golf bag"));
        Assert.Contains("parent PhysicsRegion", Line(seen, "Company golf bag"));
        // A bag spawned from the menu inside the ship is parented to HangarShip, and the client
        // must print the identical line.
        string inShip = Line(host.Until("END", "menu Spawn golf bag", "wait 0.2", "show"), "parent HangarShip");
        Assert.Contains(inShip, client.Until("END", "wait 0.2", "show"));
        Assert.Contains("inShip true", inShip);
    }
}
