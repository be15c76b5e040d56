// Stand-in for the mod menu (not the real menu): keeps each tab's entries and runs them from the player's `menu` console command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "ModMenu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            GameConsole.Register("menu", MenuApi.Command);
            Logger.LogInfo("ModMenu 1.0.0 loaded.");
        }
    }

    public static class MenuApi
    {
        private sealed record Entry(string Tab, string Label, string Kind, Func<string> State, Func<string, string> Run, string Help, bool Tuning);
        private static readonly List<Entry> Entries = new List<Entry>();
        private static bool _tuning;

        public static void Button(string tab, string label, Func<string> action, bool hostOnly, bool leftHand, Func<string> disabledReason = null, string help = null) =>
            Add(tab, label, "button", null, _ => disabledReason?.Invoke() ?? action(), help);

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly = true, bool leftHand = true) =>
            Add(tab, label, "toggle", () => get() ? "on" : "off",
                arg => arg == "" ? set(!get()) : arg.Equals("on", StringComparison.OrdinalIgnoreCase) ? set(true)
                    : arg.Equals("off", StringComparison.OrdinalIgnoreCase) ? set(false) : "say on or off", null);

        public static void Choice(string tab, string label, string[] options, Func<int, string> pick) =>
            Add(tab, label, "choice", () => string.Join(" | ", options.Select((o, i) => i + " " + o)), arg =>
            {
                int i = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n
                    : Array.FindIndex(options, o => o.Equals(arg, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i < options.Length ? pick(i) : "pick one of " + string.Join(" | ", options);
            }, null);

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool leftHand = true, string help = null) =>
            Add(tab, label, "setting", () => Show(entry.Value), arg =>
            {
                if (arg == "") return $"{label} = {Show(entry.Value)}";
                T value;
                try { value = (T)Convert.ChangeType(arg, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { return $"{label} wants a {typeof(T).Name}"; }
                entry.Value = value;
                return $"{label} = {Show(entry.Value)}";
            }, help);

        public static void Tuning(Action register)
        {
            _tuning = true;
            try { register(); }
            finally { _tuning = false; }
        }

        public static string Command(string[] args)
        {
            string line = string.Join(" ", args).Trim();
            if (line == "")
                return string.Join("\n", Entries.GroupBy(e => e.Tab).Select(t => "MENU: " + t.Key + "\n" + string.Join("\n", t.Select(e =>
                    $"  {e.Label} [{e.Kind}{(e.State != null ? ": " + e.State() : "")}]{(e.Tuning ? " (tuning)" : "")}{(e.Help != null ? " - " + e.Help : "")}"))));
            Entry hit = Entries.Where(e => line.StartsWith(e.Label, StringComparison.OrdinalIgnoreCase)
                    && (line.Length == e.Label.Length || line[e.Label.Length] == ' '))
                .OrderByDescending(e => e.Label.Length).FirstOrDefault();
            if (hit == null) return "MENU: no entry " + line;
            string answer;
            try { answer = hit.Run(line.Substring(hit.Label.Length).Trim()); }
            catch (Exception e) { answer = $"{hit.Label} failed: {e.GetType().Name}: {e.Message}"; }
            return answer == null ? "MENU:" : "MENU: " + answer;
        }

        private static void Add(string tab, string label, string kind, Func<string> state, Func<string, string> run, string help)
        {
            var entry = new Entry(tab, label, kind, state, run, help, _tuning);
            int i = Entries.FindIndex(e => e.Tab == tab && e.Label == label);
            if (i >= 0) Entries[i] = entry; else Entries.Add(entry);
        }

        private static string Show(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
