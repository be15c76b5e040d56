/*
 * Registers every control of the mod menu's "Golf Cart" tab and supplies the callbacks behind
 * them. Each button pairs an action with a lambda that returns a reason text while the action is
 * blocked, or null; the actions repeat their own check, so a blocked action returns null without
 * acting. Actions return a short status text. Cart actions work on the first spawned cart found by
 * Any, and settings go through Set, which saves and broadcasts them, except for the toggles and
 * price that assign the config value directly.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// The mod menu has one "Golf Cart" tab. It can spawn the cart and the bag, repair the cart, flip
/// it upright, bring it to you and toggle its features. It also holds the tuning settings. Shared
/// settings changed here are broadcast to the other players.
/// </summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    /// <summary>
    /// Every control below is added under this single tab name.
    /// </summary>
    private const string Tab = "Golf Cart";

    /// Called by Plugin only when the Mod Menu assembly is actually loaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // SpawnCart calls NoSpawn again, so a blocked spawn does nothing and returns null.
        ModMenu.MenuApi.Button(Tab, "Spawn golf cart at the ship", SpawnCart, true, true,
            () => NoSpawn());
        ModMenu.MenuApi.Button(Tab, "Spawn golf bag", SpawnBag, true, true,
            () => Player() == null || Player().isPlayerDead ? "join a game while alive" : null);
        ModMenu.MenuApi.Button(Tab, "Repair golf cart", Repair, true, true, () => Any() == null ? "no cart out" : null);
        ModMenu.MenuApi.Button(Tab, "Flip cart upright", Flip, true, true, () => Any() == null ? "no cart out" : null);
        ModMenu.MenuApi.Button(Tab, "Bring cart to me", Bring, true, true, () => BringBlocked());
        ModMenu.MenuApi.Toggle(Tab, "Self-righting", () => Plugin.SelfRighting.Value,
            on => Set(() => Plugin.SelfRighting.Value = on, on ? "self-righting on" : "self-righting off"));
        // Index 1 selects the explosion; any other index sets the breakdown behaviour.
        ModMenu.MenuApi.Choice(Tab, "When it runs out of HP",
            new[] { "Breakdown", "Explode like the Cruiser" },
            i => Set(() => Plugin.ExplodeAtZeroHp.Value = i == 1, i == 1 ? "it explodes at 0 HP" : "it breaks down at 0 HP"));
        // Unlike Set, this assigns the value without calling Net.BroadcastConfig; the three
        // toggles below do the same.
        ModMenu.MenuApi.Toggle(Tab, "Lights on when it's dark", () => Plugin.AutoLights.Value,
            on => { Plugin.AutoLights.Value = on; return on ? "auto lights on" : "auto lights off"; }, false, false);
        ModMenu.MenuApi.Button(Tab, "Headlights", () => Keys.Lights(), false, false,
            () => Keys.Driven() == null ? "drive a cart first" : null, "or press L");
        ModMenu.MenuApi.Toggle(Tab, "Horn lures dogs", () => Plugin.HornLures.Value,
            on => { Plugin.HornLures.Value = on; return on ? "the horn draws Eyeless Dogs" : "horn lure off"; });
        ModMenu.MenuApi.Toggle(Tab, "Headlight dazzle", () => Plugin.Dazzle.Value,
            on => { Plugin.Dazzle.Value = on; return on ? "headlights dazzle Forest Keepers and Sapsuckers" : "dazzle off"; });
        ModMenu.MenuApi.Toggle(Tab, "Tow hitch", () => Plugin.TowHitch.Value,
            on => { Plugin.TowHitch.Value = on; return on ? "tow hitch on (needs Heavy Scrap)" : "tow hitch off"; });
        // Keys.Binding falls back to "H" and "L" when an action is missing or has no binding, so
        // this text always names a key.
        ModMenu.MenuApi.Button(Tab, "Show cart keys", () => $"W drive, S brake then reverse, A/D steer, {Keys.Binding(true)} horn, {Keys.Binding(false)} lights, LMB or Space get out", false, false);
        // Bound settings when the menu library supports them, fixed presets otherwise.
        try { RegisterSettings(); }
        catch (System.Exception) { RegisterPresets(); }
    }

    /// The bound-setting calls are kept in their own method, so a library without them fails here,
    /// where the caller can catch it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterSettings()
    {
        // These key settings only feed the fallback action map that Keys.Init builds, which is why
        // a restart is needed.
        ModMenu.MenuApi.Setting(Tab, Plugin.HornKey, "Horn key", leftHand: false, help: "restart to apply; with InputUtils use the game's keybind menu");
        ModMenu.MenuApi.Setting(Tab, Plugin.LightsKey, "Headlights key", leftHand: false, help: "restart to apply; with InputUtils use the game's keybind menu");
        ModMenu.MenuApi.Tuning(() =>
        {
            ModMenu.MenuApi.Setting(Tab, Plugin.TopSpeed, "Top speed (m/s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.ReverseSpeed, "Reverse speed (m/s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.BasketCapacity, "Basket capacity (items)");
            ModMenu.MenuApi.Setting(Tab, Plugin.Price, "Price ($)", help: "from the next lobby");
            ModMenu.MenuApi.Setting(Tab, Plugin.HeadlightBrightness, "Headlight brightness (x vanilla)", leftHand: false, help: "your game only");
            ModMenu.MenuApi.Setting(Tab, Plugin.LureRange, "Horn lure range (m)");
            ModMenu.MenuApi.Setting(Tab, Plugin.DazzleSeconds, "Dazzle time (s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.DazzleRange, "Dazzle range (m)");
            ModMenu.MenuApi.Setting(Tab, Plugin.DazzleCooldown, "Dazzle cooldown (s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.TowLength, "Tow bar length (m)");
        });
    }

    private static void RegisterPresets()
    {
        // Choice index i maps to 6 + 2i m/s, so index 0 gives 6 and index 5 gives 16.
        ModMenu.MenuApi.Choice(Tab, "Top speed", new[] { "6 m/s", "8 m/s", "10 m/s", "12 m/s", "14 m/s", "16 m/s" },
            i => Set(() => Plugin.TopSpeed.Value = 6 + 2 * i, $"top speed {6 + 2 * i} m/s"));
        // The choice index reads straight from this array, so the labels and values stay in the
        // same order.
        int[] caps = { 6, 9, 12, 16, 24 };
        ModMenu.MenuApi.Choice(Tab, "Basket capacity", caps.Select(c => c + " items").ToArray(),
            i => Set(() => Plugin.BasketCapacity.Value = caps[i], $"basket holds {caps[i]}"));
        // Price is saved without a broadcast, and the message says it applies from the next lobby.
        int[] prices = { 150, 200, 250, 300, 370 };
        ModMenu.MenuApi.Choice(Tab, "Price", prices.Select(p => "$" + p).ToArray(),
            i => { Plugin.Price.Value = prices[i]; return $"price ${prices[i]} (from the next lobby)"; });
    }

    /// <summary>
    /// Runs the assignment first, so the broadcast carries the new value, then returns the given
    /// status text.
    /// </summary>
    private static string Set(System.Action set, string what) { set(); Net.BroadcastConfig(); return what; }

    private static PlayerControllerB Player() => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
    /// <summary>
    /// Only carts whose vehicle is network-spawned count; the first match is used by every cart
    /// action here.
    /// </summary>
    private static Cart Any() => Cart.All.FirstOrDefault(c => c != null && c.Vc != null && c.Vc.IsSpawned);

    private static string NoSpawn()
    {
        if (Registry.Prefab == null) return "cart not built (see the log)";
        if (StartOfRound.Instance == null || Player() == null) return "not in a game";
        // Besides the mod's own carts, any vehicle attached to the ship or any VehicleController
        // in the scene blocks a spawn, so one vehicle at a time.
        if (Any() != null || StartOfRound.Instance.attachedVehicle != null
            || Object.FindObjectOfType<VehicleController>() != null)
            return "a vehicle is already out";
        return null;
    }

    private static string SpawnCart()
    {
        if (NoSpawn() != null) return null;
        StartOfRound round = StartOfRound.Instance;
        // The second argument is 5 during the ship phase and 7 otherwise, matching the two
        // messages below.
        Save.SpawnOnMagnet(round, round.inShipPhase ? 5f : 7f);
        return round.inShipPhase ? "spawned a golf cart on the magnet" : "spawned a golf cart behind the ship";
    }

    private static string Repair()
    {
        Cart cart = Any();
        if (cart == null) return null;
        // A destroyed cart is refused before the oil RPC is sent.
        if (cart.Vc.carDestroyed) return "it's a wreck: engine oil can't bring it back (vanilla)";
        // Through the vanilla RPC, exactly like buying oil: the server adds the order's health.
        cart.Vc.AddEngineOilServerRpc((int)Player().playerClientId, cart.Vc.baseCarHP);
        return "golf cart repaired";
    }

    private static string SpawnBag()
    {
        PlayerControllerB player = Player();
        if (player == null || player.isPlayerDead) return null;
        // Flattening the facing keeps a player looking up or down from shifting the spot; the ray
        // starts 1 m up and 1 m ahead and reaches 5 m down, so floor up to 4 m below the player's
        // feet is found.
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        if (!Physics.Raycast(player.transform.position + Vector3.up + forward, Vector3.down, out RaycastHit hit,
                5f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return "no floor in front of you";
        // GolfBag.Spawn returns null both when this game is not the host and when the bag was
        // never built, and either case gives the unavailable text.
        return GolfBag.Spawn(hit.point + Vector3.up * 0.01f, Quaternion.identity) != null
            ? "spawned a golf bag" : "golf bag unavailable (see the log)";
    }

    private static string Flip()
    {
        Cart cart = Any();
        if (cart == null) return null;
        // Only the owning game moves the cart, so other players are told to wait for self-righting
        // instead.
        if (!cart.Vc.IsOwner) return "the driver's game runs the cart: they can wait 1.5 s on its side and it rights itself";
        return cart.RightNow() ? "flipping the cart upright" : "can't flip it now";
    }

    /// <summary>
    /// Checks run in order and the first failure is the reason shown, so a missing cart is reported
    /// before player state.
    /// </summary>
    private static string BringBlocked()
    {
        Cart cart = Any();
        PlayerControllerB player = Player();
        if (cart == null) return "no cart out";
        if (player == null || player.isPlayerDead) return "not in a game";
        if (player.isInsideFactory) return "outdoors only";
        if (cart.Vc.currentDriver != null) return "someone's driving it";
        if (cart.Vc.magnetedToShip) return "it's on the magnet";
        if (!cart.Vc.IsOwner) return "another player's game runs it";
        return null;
    }

    private static string Bring()
    {
        if (BringBlocked() != null) return null;
        Cart cart = Any();
        Transform me = Player().transform;
        Vector3 forward = Vector3.ProjectOnPlane(me.forward, Vector3.up).normalized;
        // The spot is 4 m ahead and 0.6 m up; with the player at y 0, the ray starts at y 3.6 and
        // reaches y -6.4.
        Vector3 spot = me.position + forward * 4f + Vector3.up * 0.6f;
        // With no ground hit, the unsnapped spot 0.6 m above the player's height is kept.
        if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                10f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            spot = hit.point + Vector3.up * 0.6f;
        // Clearing both velocities stops the teleported cart from carrying its old motion into the
        // new spot.
        cart.Rb.velocity = Vector3.zero;
        cart.Rb.angularVelocity = Vector3.zero;
        // Looking along the negative forward makes the cart face back toward the player.
        cart.transform.SetPositionAndRotation(spot, Quaternion.LookRotation(-forward, Vector3.up));
        // The synced position is set to the teleport spot as well, so it matches the transform.
        cart.Vc.syncedPosition = spot;
        return "brought the golf cart to you";
    }
}
