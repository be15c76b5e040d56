/*
 * Drives single-player features of the golf cart through a scripted peer: each test sends text
 * commands, waits for a marker line and checks the echoed state lines and MENU replies. The
 * helpers Menu and Driving wrap the two most common sequences, picking a menu entry and getting a
 * player into the driver seat with credits and purchases in hand. Values read back from "show"
 * lines are parsed with Value, Number and Position from the statically imported Peer, so the
 * assertions depend on the exact wording of those lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static GolfCart.Tests.Peer;

namespace GolfCart.Tests;

public class FeatureTests
{
    /// <summary>
    /// The last line returned by Until("MENU", ...) is the menu's reply, such as "MENU: no cart
    /// out"; the tests compare it whole.
    /// </summary>
    private static string Menu(Peer p, string entry) => p.Until("MENU", "menu " + entry).Last();

    /// <summary>
    /// Grants 1000 credits and buys each named item, then walks to 0,0,-26 and uses the driver
    /// seat, waiting for the USE line. It returns the same peer so calls can be chained.
    /// </summary>
    private static Peer Driving(Peer p, params string[] buy)
    {
        p.Send(new[] { "credits 1000" }.Concat(buy.Select(b => "buy " + b)).ToArray());
        p.Until("USE", "wait 0.1", "go 0 0 -26 0", "use DriverSeatTrigger");
        return p;
    }

    [Fact]
    public void The_basket_holds_its_capacity_and_a_two_handed_item_counts_two()
    {
        using Peer host = Host();
        host.Send("credits 600", "buy golf cart", "wait 0.1", "menu Basket capacity (items) 6", "go 0 0 -26 0");
        // Each drop spawns the item at the cart, grabs it and drops it, and returns everything up
        // to DROPPED joined by newlines so a preceding TIP line can be matched too.
        string Drop(string item) => string.Join("\n", host.Until("DROPPED", $"spawn {item} 0 0 -26", "grab", "drop"));
        // Four items fill a capacity of 6, so two of them must count double; the fifth Cog then
        // lands on the floor with the 6/6 tip.
        foreach (string item in new[] { "Cog", "Bolt", "Cog", "Bolt" })
            Assert.EndsWith($"DROPPED {item} into GolfCart(Clone)", Drop(item));
        Assert.EndsWith("TIP: Golf Cart: Basket full (6/6).\nDROPPED Cog on the floor", Drop("Cog"));
        // Raising the capacity to 8 takes effect without a respawn: one more Vase fits, and the
        // next Bolt is refused at 8/8.
        host.Send("menu Basket capacity (items) 8");
        Assert.EndsWith("DROPPED Vase into GolfCart(Clone)", Drop("Vase"));
        Assert.EndsWith("TIP: Golf Cart: Basket full (8/8).\nDROPPED Bolt on the floor", Drop("Bolt"));
        Assert.Equal(6, host.Show().Count(l => l.Contains("parent PhysicsRegion")));
    }

    [Fact]
    public void The_horn_honks_while_its_key_is_held_and_lures_at_once_and_every_second()
    {
        using Peer host = Host();
        (int, string) Honk(params string[] send)
        {
            List<string> lines = host.Until("END", send.Append("show").ToArray());
            // Every lure pulse must report the same 40 m range, whatever key state produced it.
            Assert.All(lines.Where(l => l.StartsWith("NOISE")), l => Assert.StartsWith("NOISE: range 40.00 at", l));
            // Returns how many NOISE lines appeared and the horn flag of the single VEHICLE line
            // from the trailing show.
            return (lines.Count(l => l.StartsWith("NOISE")), Value(lines.Single(l => l.StartsWith("VEHICLE")), "horn"));
        }
        host.Send("credits 600", "buy golf cart");
        // On foot, holding the key does nothing: no noise and the horn stays false.
        Assert.Equal((0, "false"), Honk("key h down", "wait 1.5"));
        host.Send("key h up");
        Driving(host);
        // Held for 2.5 s while driving, the horn lures once at once and then at 1 s and 2 s,
        // giving 3 pulses.
        Assert.Equal((3, "true"), Honk("key h down", "wait 2.5"));
        Assert.Equal((0, "false"), Honk("key h up", "wait 1.5"));
        Assert.Equal("MENU: horn lure off", Menu(host, "Horn lures dogs off"));
        // With luring off, the horn still sounds (true) but emits no NOISE.
        Assert.Equal((0, "true"), Honk("key h down", "wait 1.5"));
    }

    [Fact]
    public void The_headlights_toggle_on_their_key_and_the_brightness_scales_the_lamps_live()
    {
        using Peer host = Host();
        Assert.Equal("MENU: drive a cart first", Menu(host, "Headlights"));
        Driving(host, "golf cart", "cruiser").Send("key l");
        List<string> show = host.Show();
        string cart = show.First(l => l.Contains("GolfCart")), cruiser = show.First(l => l.Contains("CompanyCruiser"));
        float[] mine = Lamp(cart), vanilla = Lamp(cruiser);
        Assert.Equal("on", Value(cart, "lights"));
        // The first lamp value scales linearly and the second by the square root. The later
        // 600.00/56.57 at brightness 2 implies vanilla 300/40: 300×2=600 and 40×√2≈56.57, so at
        // 1.8 these are 540 and about 53.67.
        Assert.Equal(1.8f * vanilla[0], mine[0], 2);
        Assert.Equal(MathF.Sqrt(1.8f) * vanilla[1], mine[1], 2);
        Assert.Equal("MENU: headlights off", Menu(host, "Headlights"));
        host.Send("key l", "menu Headlight brightness (x vanilla) 2");
        cart = host.Line("VEHICLE #1 GolfCart");
        Assert.Equal(("on", "600.00/56.57"), (Value(cart, "lights"), Value(cart, "lamp")));
        // The cruiser is vanilla, so its lamp stays at its earlier value after the brightness
        // change.
        Assert.Equal(Value(cruiser, "lamp"), Value(host.Line("VEHICLE #2"), "lamp"));
    }

    private static float[] Lamp(string line) =>
        Value(line, "lamp").Split('/').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void The_menu_tab_repairs_flips_and_brings_the_cart_and_says_why_not()
    {
        using Peer host = Host();
        Assert.Equal("MENU: no cart out", Menu(host, "Repair golf cart"));
        // The cart is spawned at the ship after landing and damaged by 10 before repairing, so the
        // repair has HP to restore to 30.
        host.Until("DAMAGE", "land", "menu Spawn golf cart at the ship", "wait 0.1", "damage 10");
        Assert.Equal("MENU: golf cart repaired", Menu(host, "Repair golf cart"));
        Assert.Equal(30f, Number(host.Line("VEHICLE"), "hp"));
        // Placed with a roll of 90 so the cart lies on its side; one second after the flip its
        // tilt must read 0.
        host.Send("cart 0 0 -30 0 90");
        Assert.Equal("MENU: flipping the cart upright", Menu(host, "Flip cart upright"));
        host.Send("wait 1");
        Assert.Equal(0f, Number(host.Line("VEHICLE"), "tilt"));
        host.Send("go 20 0 -10 90", "inside on");
        Assert.Equal("MENU: outdoors only", Menu(host, "Bring cart to me"));
        host.Send("inside off");
        Assert.Equal("MENU: brought the golf cart to you", Menu(host, "Bring cart to me"));
        string cart = host.Line("VEHICLE");
        // Facing +X (yaw 90) from 20,0,-10, the cart arrives 4 m ahead at 24,0.6,-10 and turned to
        // yaw 270, facing back at the player.
        Assert.Equal(new[] { 24f, 0.6f, -10f }, Position(cart));
        Assert.Equal(270f, Number(cart, "yaw"));
        host.Send("go 24 0 -8", "use DriverSeatTrigger");
        // Each refusal is checked in turn: a driver in the seat, then the cart on the magnet, then
        // a wreck after 40 damage.
        Assert.Equal("MENU: someone's driving it", Menu(host, "Bring cart to me"));
        host.Send("leave", "magnet");
        Assert.Equal("MENU: it's on the magnet", Menu(host, "Bring cart to me"));
        host.Send("damage 40");
        Assert.Equal("MENU: it's a wreck: engine oil can't bring it back (vanilla)", Menu(host, "Repair golf cart"));
    }

    [Fact]
    public void The_menu_tab_spawns_a_bag_ahead_and_its_settings_reach_the_config()
    {
        using Peer host = Host();
        host.Send("go 10 0 -10");
        Assert.Equal("MENU: spawned a golf bag", Menu(host, "Spawn golf bag"));
        // Standing at 10,0,-10 the bag appears 1 m ahead at 10,0.01,-9; at 50 m up with nothing
        // below, spawning is refused.
        Assert.Equal(new[] { 10f, 0.01f, -9f }, Position(host.Line("ITEM")));
        host.Send("go 0 50 -40");
        Assert.Equal("MENU: no floor in front of you", Menu(host, "Spawn golf bag"));
        Assert.Equal("MENU: self-righting off", Menu(host, "Self-righting off"));
        Assert.Equal("MENU: it explodes at 0 HP", Menu(host, "When it runs out of HP 1"));
        Assert.Equal("MENU: Top speed (m/s) = 12", Menu(host, "Top speed (m/s) 12"));
        string[] cfg = File.ReadAllLines(Path.Combine(host.Dir, Config));
        // The menu changes must be written out to the config file as these exact lines.
        Assert.Subset(cfg.ToHashSet(), new HashSet<string> { "Self-righting = false", "Explode at 0 HP = true", "Top speed = 12" });
    }

    [Theory]
    [InlineData("", "h")]
    [InlineData("inpututils", "j")]
    public void The_keys_come_from_InputUtils_and_without_it_from_the_config(string without, string horn)
    {
        // A fresh directory with a config that binds Horn to J. With InputUtils present the
        // default H is used and the config key is ignored; with InputUtils left out the config key
        // J applies.
        string dir = NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx/config"));
        File.WriteAllText(Path.Combine(dir, Config), "[Keys]\nHorn = <Keyboard>/j\n");
        using Peer host = without == "" ? Host(dir) : Host(dir, "--without", without);
        // Pressing the other key first proves it does not honk, while L still turns the lights on.
        Driving(host, "golf cart").Send(horn == "h" ? "key j down" : "key h down", "key l");
        string cart = host.Line("VEHICLE");
        Assert.Equal(("false", "on"), (Value(cart, "horn"), Value(cart, "lights")));
        host.Send($"key {horn} down");
        Assert.Equal("true", Value(host.Line("VEHICLE"), "horn"));
        // The key help must name whichever key actually honked, in upper case.
        Assert.Contains($"steer, {horn.ToUpperInvariant()} horn, L lights", Menu(host, "Show cart keys"));
    }
}
