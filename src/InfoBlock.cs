using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using ModOptions.UI;

namespace ModOptions;

/// <summary>The [INFO] block at the top of a mod's page: its version line, then the
/// page's own INFO rows.</summary>
internal static class InfoBlock
{
	internal const string Title = "INFO";

	/// <summary>ModOptions' own lines: its version, how many other mods registered, and
	/// the legend of the restart marker.</summary>
	internal static IEnumerable<string> Lines()
	{
		// ModOptions does not count itself.
		var mods = ModOptionsApi.Mods.Count(mod => mod.Guid != ModOptionsApi.Guid);
		yield return "ModOptions " + Visuals.Paint($"v{Plugin.VERSION}", Visuals.Header) + " by Cyladex";
		// 1 gives "1 mod", 0 or 2 give "mods".
		yield return $"{mods} mod{(mods == 1 ? "" : "s")} registered";
		yield return Visuals.RestartMarker + "- takes effect after restart";
	}

	/// <summary>A mod's version and author.</summary>
	internal static IEnumerable<string> Lines(ModPage mod)
	{
		var line = mod.Title;
		// No version part when BepInEx has no plugin under this GUID.
		if (VersionOf(mod.Guid) is { } version)
			line += " " + Visuals.Paint($"v{version}", Visuals.Header);
		if (mod.AuthorName != null)
			line += " by " + mod.AuthorName;
		yield return line;
	}

	/// <summary>Every row INFO shows for one mod, headed by the INFO header when there
	/// is anything to show.</summary>
	internal static IEnumerable<SettingRow> Rows(ModPage mod, bool ownFull = false)
	{
		if (!mod.ShowsInfo)
			return Array.Empty<SettingRow>();
		// The full lines only for ModOptions' own page when ownFull is set; any other mod gets its
		// one line.
		var lines = mod.Info.ShowsVersionLine
			? ownFull && mod.Guid == ModOptionsApi.Guid ? Lines() : Lines(mod)
			: Array.Empty<string>();
		var rows = lines
			.Select(line => (SettingRow)new LabelRow(mod, line, null))
			.Concat(mod.Info.Rows).ToList();
		// The header comes only with something under it; an empty list otherwise.
		return rows.Count > 0 ? rows.Prepend(new HeaderRow(mod, Title)) : rows;
	}

	/// <summary>The running version comes from BepInEx's own record of the plugin.</summary>
	private static string? VersionOf(string guid) =>
		IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out var plugin) ? plugin.Metadata?.Version?.ToString() : null;
}
