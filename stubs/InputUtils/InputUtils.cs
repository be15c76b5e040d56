// Stand-in for LethalCompany InputUtils (not the real library): fills [InputAction] properties with key actions, and the library's plug-in.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    /// <summary>
    /// Only a keyboard path and a name are kept; the InputUtils attribute also takes a gamepad
    /// path, which cannot be given here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;
        public string KbmPath { get; }
        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            var map = new InputActionMap(GetType().Name);
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.PropertyType == typeof(InputAction) && p.GetCustomAttribute<InputActionAttribute>() is { } a)
                    p.SetValue(this, map.AddAction(a.Name ?? p.Name, InputActionType.Button, a.KbmPath));
        }
    }
}

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.0")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("LethalCompanyInputUtils 0.7.0 loaded.");
    }
}
