using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModOptions;
// The registry's runtime side: the config files behind registered rows are
// tracked from startup on, and a mod that registers after TheArchive's menu
// was generated is warned once - its settings show only after a restart.

internal static class Registry
{
	/// <summary>The mods already warned about, so a mod that keeps registering after
	/// startup is told once, not on every registration.</summary>
	private static readonly HashSet<string> WarnedLate = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Set once TheArchive's menu content is generated; registrations after
	/// that are warned about.</summary>
	internal static bool ArchiveGenerated { get; set; }

	/// <summary>
	/// Rows added before Start are tracked by Start; later ones by OnRowAdded.
	/// </summary>
	private static bool _started;

	/// <summary>Startup, after all mods: starts watching the config files behind anything
	/// registered so far.</summary>
	internal static void Start()
	{
		_started = true;
		foreach (var mod in ModOptionsApi.Mods)
			foreach (var row in AllRows(mod))
				Track(row);
	}

	/// <summary>Called from <see cref="ModOptionsApi.Register"/>.</summary>
	internal static void OnRegistered(ModPage page) => WarnIfLate(page);

	/// <summary>Called from <see cref="SettingsPage"/>'s row-adding extensions, after
	/// the row is in the page.</summary>
	internal static void OnRowAdded(SettingRow row)
	{
		WarnIfLate(row.Page.Mod);
		// Before Start, the row is picked up by Start's own loop.
		if (_started)
			Track(row);
	}

	/// <summary>A settings page that declines the managed config file stops having its
	/// files watched and ordered.</summary>
	internal static void OnConfigOptOut(ModPage page)
	{
		// Before Start nothing was managed, so there is nothing to release.
		if (!_started)
			return;
		// Rows without a config entry are skipped; each file is released once.
		foreach (var file in AllRows(page).Select(row => row.Entry?.ConfigFile).OfType<ConfigFile>().Distinct())
			ConfigSync.Release(file);
	}

	/// <summary>Every row in a page, with subpages followed.</summary>
	internal static IEnumerable<SettingRow> AllRows(SettingsPage page)
	{
		foreach (var row in page.Rows)
		{
			yield return row;
			if (row is SubPageRow subpage)
				foreach (var nested in AllRows(subpage.Target))
					yield return nested;
		}
	}

	/// <summary>Observes a row's config file for changes and, unless its mod manages
	/// its own config file, brings the file under ModOptions: entries save after their
	/// value changes, outside edits are picked up, and the file's sections follow
	/// registration order instead of definition order.</summary>
	private static void Track(SettingRow row)
	{
		if (row.Entry?.ConfigFile is { } file)
		{
			// Every file is observed for change notifications; only files of mods that do not
			// manage their own are also managed.
			ConfigSync.Observe(file);
			if (!row.Page.Mod.ManagesOwnConfigFile)
				ConfigSync.Manage(file);
		}
	}

	private static void WarnIfLate(ModPage mod)
	{
		// Add is false for a mod warned before, by GUID in any case, so a mod is warned once, and
		// only after the menu was generated.
		if (ArchiveGenerated && WarnedLate.Add(mod.Guid))
			Plugin.Log.LogWarning($"'{mod.Title}' added settings after startup; they show in TheArchive only after a restart. Register them in your plugin's Load().");
	}
}
