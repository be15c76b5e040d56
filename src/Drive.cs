using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GolfCart;

/// <summary>The horn and headlight actions, listed through LethalCompanyInputUtils so that they
/// show up in the game's keybind menu.</summary>
internal class GolfCartInputs : LethalCompanyInputUtils.Api.LcInputActions
{
    /// <summary>
    /// H and L are only defaults, and the player can rebind them in the game's keybind menu.
    /// </summary>
    [LethalCompanyInputUtils.Api.InputAction("<Keyboard>/h", Name = "Golf cart horn")] public InputAction Horn { get; set; }
    [LethalCompanyInputUtils.Api.InputAction("<Keyboard>/l", Name = "Golf cart headlights")] public InputAction Lights { get; set; }
    internal static readonly GolfCartInputs Instance = new GolfCartInputs();
}

/// <summary>The horn and headlight keys. If InputUtils is loaded, its actions are used. Otherwise
/// the mod builds its own action map from the configured bindings.</summary>
internal static class Keys
{
    private static InputAction _horn, _lights;

    internal static void Init()
    {
        // The mod builds its own map when InputUtils is absent or gave no actions. The config
        // bindings are read here only, so they apply after a restart.
        if (Plugin.InputUtilsLoaded) FromInputUtils(out _horn, out _lights);
        if (_horn == null || _lights == null)
        {
            var inputMap = new InputActionMap("GolfCart");
            _horn = inputMap.AddAction("GolfCart.Horn", InputActionType.Button, Plugin.HornKey.Value);
            _lights = inputMap.AddAction("GolfCart.Lights", InputActionType.Button, Plugin.LightsKey.Value);
        }
        // The horn is held: performed fires on press and canceled on release.
        _horn.performed += _ => Horn(true);
        _horn.canceled += _ => Horn(false);
        _lights.performed += _ => Lights();
    }

    /// The InputUtils types are kept in this method, so a game without that library never has to
    /// resolve them.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void FromInputUtils(out InputAction horn, out InputAction lights)
    {
        horn = GolfCartInputs.Instance.Horn;
        lights = GolfCartInputs.Instance.Lights;
    }

    /// KeyPatches switches the actions on with StartOfRound and off when it goes.
    internal static void Enable(bool on)
    {
        // The null check covers a call made before Init.
        foreach (InputAction a in new[] { _horn, _lights }) if (a != null) { if (on) a.Enable(); else a.Disable(); }
    }

    internal static string Binding(bool horn)
    {
        InputAction a = horn ? _horn : _lights;
        // Without an action or a binding, the letters H and L are shown.
        return a != null && a.bindings.Count > 0 ? a.GetBindingDisplayString() : horn ? "H" : "L";
    }

    /// <summary>The cart I am currently driving, if any. It is checked on every input event. A cart
    /// counts only while it is not destroyed, and never while I am dead, typing, at the terminal or
    /// in the quick menu.</summary>
    internal static Cart Driven()
    {
        PlayerControllerB me = Cart.Local;
        if (me == null || me.isPlayerDead || me.isTypingChat || me.inTerminalMenu) return null;
        if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return null;
        return Cart.All.FirstOrDefault(c => c != null && c.Vc != null && c.Vc.localPlayerInControl
            && !c.Vc.carDestroyed);
    }

    private static void Horn(bool on)
    {
        // Driven is looked up only on press.
        Cart cart = on ? Driven() : null;
        if (!on)
        {
            // Release the horn on every cart I control that is honking.
            foreach (Cart c in Cart.All)
                if (c != null && c.Vc != null && c.Vc.localPlayerInControl && c.Vc.honkingHorn)
                    c.Vc.SetHonkingLocalClient(false);
            return;
        }
        // Skipped when the horn is already on, so a repeated press sends nothing again.
        if (cart != null && !cart.Vc.honkingHorn) cart.Vc.SetHonkingLocalClient(true);
    }

    /// Used by the mod menu too. Returns the headlights' new state ("headlights on"/"off"), or
    /// null when I have no working cart to toggle.
    internal static string Lights()
    {
        Cart cart = Driven();
        if (cart == null || cart.Vc.headlightsContainer == null) return null;
        cart.Vc.ToggleHeadlightsLocalClient();
        // This is read after the toggle, so it reports the new state.
        return cart.Vc.headlightsContainer.activeSelf ? "headlights on" : "headlights off";
    }
}

/// <summary>The key actions are on only while StartOfRound is enabled.</summary>
[HarmonyLib.HarmonyPatch]
internal static class KeyPatches
{
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "OnEnable"), HarmonyLib.HarmonyPostfix]
    private static void On() => Keys.Enable(true);

    [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "OnDisable"), HarmonyLib.HarmonyPostfix]
    private static void Off() => Keys.Enable(false);
}
