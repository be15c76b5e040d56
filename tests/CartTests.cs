/*
 * Drives the golf cart mod end to end: a host Peer is started, sent console-style commands, and
 * its log and status lines are checked. Tests that need a bought cart on the ground start from
 * WithCart. Persistence tests dispose the first Host and then open a second one on the same NewDir
 * folder, so the config file and the save carry state from one run to the next. Status fields are
 * read with Value, Number and Position and compared against fixed expected numbers.
 */
using System.IO;
using System.Linq;
using Xunit;
using static GolfCart.Tests.Peer;

namespace GolfCart.Tests;

public class CartTests
{
    /// <summary>
    /// Buys a cart with 600 credits, above the 250 price the shop test expects, then lands and
    /// moves the player. It returns only after the output contains "AT ", so later commands run
    /// after the move.
    /// </summary>
    private static Peer WithCart(string dir = null, params string[] more)
    {
        Peer host = Host(dir, more);
        host.Send("credits 600", "buy golf cart", "land", "go -1.2 0 -23.8");
        host.WaitFor("AT ");
        return host;
    }

    [Fact]
    public void Load_binds_the_settings_and_clamps_them_on_the_next_start()
    {
        string dir = NewDir();
        using (Peer host = Host(dir))
        {
            Assert.Contains("[Info   :GolfCart] Golf Cart: loaded cart model (True), bag model (True).", host.All);
            Assert.Contains("[Info   :GolfCart] GolfCart 0.2.0 loaded (InputUtils found).", host.All);
        }
        string[] lines = File.ReadAllLines(Path.Combine(dir, Config));
        // Eighteen uncommented key lines are expected, one for each bound setting.
        Assert.Equal(18, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Contains("[Keys]", lines);
        // Writes an out-of-range top speed. The next start must rewrite 40 as 16 in the file, so
        // clamping happens when the settings are loaded again.
        File.WriteAllLines(Path.Combine(dir, Config), lines.Select(l => l.StartsWith("Top speed =") ? "Top speed = 40" : l));
        using (Host(dir)) { }
        Assert.Contains("Top speed = 16", File.ReadAllLines(Path.Combine(dir, Config)));
    }

    [Fact]
    public void The_cart_prefab_is_built_from_the_Cruiser_with_a_stable_hash()
    {
        using Peer host = WithCart();
        // The second word of each TRIGGER line in the status dump is the trigger's name. Only
        // names starting with GolfCart are compared, and in this order.
        string[] triggers = host.Show().Where(l => l.Contains("TRIGGER")).Select(l => l.Trim().Split(' ')[1]).ToArray();
        Assert.Contains(host.All, l => l.Contains("Golf Cart: built from the Cruiser."));
        // The hash is asserted as a fixed number, so it must come out the same on every run.
        Assert.Contains(host.All, l => l.Contains("Golf Cart: prefab registered (hash 2433740205)."));
        Assert.DoesNotContain(host.All, l => l.Contains("failed") || l.Contains("missing"));
        Assert.Equal(new[] { "GolfCartRearSeat0", "GolfCartRearSeat1", "GolfCartHitch" }, triggers.Where(t => t.StartsWith("GolfCart")));
    }

    [Fact]
    public void The_golf_bag_item_is_in_the_round_list_so_the_ship_keeps_it()
    {
        string dir = NewDir();
        // The bag is spawned at 0 0 -6 and then saved. The second host reads the same folder and
        // must report the bag as item #1, still in the ship.
        using (Peer host = Host(dir))
            host.Until("SAVED", "go 0 0 -6", "menu Spawn golf bag", "save");
        using Peer again = Host(dir);
        Assert.Contains("inShip true", again.Line("ITEM #1 Company golf bag"));
    }

    [Fact]
    public void The_terminal_sells_the_cart_at_the_price_setting()
    {
        string dir = NewDir();
        using (Peer host = Host(dir))
        {
            host.Send("credits 100", "buy golf cart");
            // With 100 credits the purchase is refused against the default price of 250.
            host.WaitFor("TERMINAL: not enough credits (have 100, need 250)");
            Assert.Equal("MENU: Price ($) = 300", host.Until("MENU", "menu Price ($) 300").Last());
        }
        using Peer next = Host(dir);
        next.Send("credits 600", "buy golf cart");
        next.WaitFor("TERMINAL: bought Golf Cart for 300 credits, 300 left");
        // The menu change made in the first run stays in effect: 600 - 300 leaves 300, and the
        // cart lands at z -24.
        Assert.Contains("pos (0.00, 0.00, -24.00)", next.Line("VEHICLE #1 GolfCart"));
    }

    [Fact]
    public void A_new_cart_comes_with_a_bag_on_its_basket_floor()
    {
        using Peer host = WithCart();
        // The bag sits one unit further along -z than the cart's -24 and 0.7 up, turned to yaw
        // 180.
        Assert.Equal("ITEM #2 Company golf bag pos (0.00, 0.70, -25.00) parent PhysicsRegion held - inShip false yaw 180.00",
            host.Line("ITEM"));
    }

    [Fact]
    public void A_cart_on_the_magnet_is_saved_and_comes_back_without_a_second_bag()
    {
        string dir = NewDir();
        using (Peer host = Host(dir))
        {
            Assert.Equal("MENU: spawned a golf cart on the magnet", host.Until("MENU", "menu Spawn golf cart at the ship").Last());
            // Only one vehicle may be out, so a second spawn is refused.
            Assert.Equal("MENU: a vehicle is already out", host.Until("MENU", "menu Spawn golf cart at the ship").Last());
            host.Until("SAVED", "wait 1.5", "save");
        }
        using (Peer again = Host(dir))
        {
            again.Send("wait 1.5");
            var show = again.Show();
            Assert.Contains("magnet true", show.Single(l => l.StartsWith("VEHICLE")));
            // Single on the ITEM line proves that reloading a cart saved on the magnet does not
            // spawn a second bag.
            Assert.Contains("inShip true", show.Single(l => l.StartsWith("ITEM")));
        }
        string other = NewDir();
        using (Peer landed = Host(other))
        {
            Assert.Equal("MENU: spawned a golf cart behind the ship",
                landed.Until("MENU", "land", "menu Spawn golf cart at the ship").Last());
            Assert.Equal(new[] { 0f, 0f, -24f }, Position(landed.Line("VEHICLE")));
            landed.Until("SAVED", "save");
        }
        using Peer after = Host(other);
        // A cart spawned behind the landed ship and then saved is not there after reloading.
        Assert.DoesNotContain(after.Show(), l => l.StartsWith("VEHICLE"));
    }

    [Fact]
    public void Driving_the_cart()
    {
        using Peer host = WithCart();
        // At time 0.7 it is dark, so the lights turn on when the driver seat is taken.
        string cart = host.Line("VEHICLE", "time 0.7", "use DriverSeatTrigger", "wait 0.1");
        Assert.Equal(("true", "on", "2.50/3.50"), (Value(cart, "ignition"), Value(cart, "lights"), Value(cart, "grip")));
        cart = host.Line("VEHICLE", "stick 1 1", "wait 0.5");
        // maxTorque = 1000 kg × (10 / 2.5) × 0.36 / 4 × 1.6 = 576, ramping at 1.5 × 576 a second.
        Assert.Equal(("Park", "true", 432f, 1.5f), (Value(cart, "gear"), Value(cart, "drive"), Number(cart, "motor"), Number(cart, "steer")));
        host.Send("key t", "wait 0.1");
        host.WaitFor("TIP: Golf Cart: The turbo doesn't fit the golf cart.");
        Assert.Equal(0f, Number(host.Line("VEHICLE"), "stress"));
        // At speed 8 the motor torque reads 384 rather than the 432 seen at standstill.
        Assert.Equal(384f, Number(host.Line("VEHICLE", "speed 8", "wait 0.3"), "motor"));
        // The reported speed is held at 10.8 although 20 was set.
        Assert.Equal(10.8f, Number(host.Line("VEHICLE", "speed 20", "wait 0.05"), "speed"));
        Assert.Equal(2000f, Number(host.Line("VEHICLE", "stick 0 -1", "speed 3", "wait 0.05"), "brakeTorque"));
        // Holding the stick back brakes at 2000. At a standstill the gear stays Park for the first
        // 0.1 s and reads Reverse 0.3 s later.
        Assert.Equal("Park", Value(host.Line("VEHICLE", "speed 0", "wait 0.1"), "gear"));
        Assert.Equal("Reverse", Value(host.Line("VEHICLE", "wait 0.3"), "gear"));
        cart = host.Line("VEHICLE", "stick 0 0", "speed 1", "wait 0.05");
        // With the stick released at speed 1, a rolling brake of 250 applies and the steering
        // returns to 0.
        Assert.Equal((250f, 0f), (Number(cart, "brakeTorque"), Number(cart, "steer")));
        Assert.Equal("false", Value(host.Line("VEHICLE", "leave", "wait 0.05"), "ignition"));
    }

    [Fact]
    public void Lights_come_on_only_when_it_is_dark()
    {
        using Peer host = WithCart();
        Assert.Equal("off", Value(host.Line("VEHICLE", "time 0.3", "use DriverSeatTrigger", "wait 0.1"), "lights"));
        // The lights are checked after taking the seat each time: off at time 0.3, on once the
        // weather is Foggy.
        Assert.Equal("on", Value(host.Line("VEHICLE", "leave", "weather Foggy", "wait 1", "use DriverSeatTrigger", "wait 0.1"), "lights"));
    }

    [Fact]
    public void At_zero_hp_the_cart_breaks_down_unless_set_to_explode()
    {
        using Peer host = WithCart();
        host.Send("use DriverSeatTrigger", "wait 0.1", "damage 30");
        host.WaitFor("TIP: Golf Cart: The cart broke down.");
        var show = host.Show();
        Assert.Contains("destroyed true", show.Single(l => l.StartsWith("VEHICLE")));
        // A breakdown ejects the driver and closes the rear seat trigger, but causes no explosion.
        Assert.Contains("seat -", show.Single(l => l.StartsWith("PLAYER 0")));
        Assert.Contains("TRIGGER GolfCartRearSeat0 closed", string.Join("\n", show));
        Assert.DoesNotContain(host.All, l => l.StartsWith("EXPLOSION"));
        // Menu value 1 switches the HP setting to explode. A second cart is bought and the player
        // moves to 6 0 -23.8 before it is damaged.
        host.Send("menu When it runs out of HP 1", "credits 600", "buy golf cart", "go 6 0 -23.8", "damage 30");
        host.WaitFor("EXPLOSION at");
    }

    [Fact]
    public void On_the_magnet_the_cart_keeps_the_Cruisers_margins()
    {
        using Peer host = WithCart();
        string cart = host.Line("VEHICLE", "orbit", "magnet", "wait 1.5");
        // Turned side-on (yaw 90), its front reach is its half width 0.6 against the Cruiser's 1.25:
        // -20.4 + 1.25 - 0.6.
        Assert.Equal(("true", 90f), (Value(cart, "magnet"), Number(cart, "yaw")));
        // Compared to two decimal places.
        Assert.Equal(-19.75f, Position(cart)[2], 2);
    }

    [Fact]
    public void A_tipped_cart_rights_itself_after_a_moment()
    {
        using Peer host = WithCart();
        // The cart command's last two numbers match the yaw 30 and tilt 90 that are checked. After
        // 1.4 s the cart is still on its side.
        Assert.Equal(90f, Number(host.Line("VEHICLE", "cart 5 0 -30 30 90", "wait 1.4"), "tilt"));
        string cart = host.Line("VEHICLE", "wait 1.2");
        Assert.Equal((0f, 30f), (Number(cart, "tilt"), Number(cart, "yaw")));
        // After 2.6 s in all, the cart is upright at height 0.4 and keeps its yaw.
        Assert.Equal(0.4f, Position(cart)[1], 2);
        // With self-righting off, the cart is still at tilt 90 after 3 s.
        Assert.Equal(90f, Number(host.Line("VEHICLE", "menu Self-righting off", "cart 5 0 -30 30 90", "wait 3"), "tilt"));
    }
}
