// The start: does the loader's part (the chainloader with the plug-ins) and the game's (host or join), no more.
//   example host <port> [--without menu,inpututils,heavyscrap]
//   example join <address> <port> [--without …]
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

int w = Array.IndexOf(args, "--without");
string[] without = w >= 0 && w + 1 < args.Length ? args[w + 1].Split(',') : Array.Empty<string>();
var plugins = new List<Type>();
if (!without.Contains("menu")) plugins.Add(typeof(ModMenu.ModMenuPlugin));
if (!without.Contains("inpututils")) plugins.Add(typeof(LethalCompanyInputUtils.LethalCompanyInputUtilsPlugin));
if (!without.Contains("heavyscrap")) plugins.Add(typeof(HeavyScrap.HeavyScrapPlugin));
plugins.Add(typeof(GolfCart.Plugin));
Chainloader.LoadPlugins(plugins.ToArray());
bool host = args[0] == "host";
Game.Run(host, host ? null : args[1], int.Parse(host ? args[1] : args[2]));
