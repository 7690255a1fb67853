using System;
using System.Collections.Generic;
using System.Linq;

namespace ModOptions;

/// <summary>
/// The one class a mod compiles against: the mod's GUID plus <see cref="ModOptionsApi.Register"/>. Nothing else has
/// to be shipped along.
/// </summary>
public static class ModOptionsApi
{
    /// <summary>
    /// The GUID of the ModOptions plugin. Your mod depends on it and fetches it at runtime:
    /// <c>BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ModOptionsApi.Guid, out _)</c>.
    /// </summary>
    public const string Guid = "Cyladex.ModOptions";

    /// <summary>
    /// The version of this API. Read it at runtime to check the installed ModOptions is new enough:
    /// <c>new System.Version(ModOptionsApi.Version) &gt;= new System.Version(2, 0)</c>.
    /// </summary>
    public static string Version => "1.0.0";

    /// <summary>
    /// Adds a page for your mod in the game's settings menu. Call it once, from your plugin's Awake. The GUID
    /// should match your plugin's [BepInPlugin] attribute; the title is the name the menu list shows for the page.
    /// </summary>
    /// <exception cref="System.ArgumentException">The GUID or title is empty, or another mod registered that GUID already.</exception>
    public static ModPage Register(string guid, string title, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(guid))
        {
            throw new ArgumentException("A GUID is required.", nameof(guid));
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A title is required.", nameof(title));
        }

        // The duplicate check and the add share one lock, the same one Mods takes, so two plugins
        // registering one GUID at once can't both get through.
        lock (Registered)
        {
            // Case is ignored: "My.Mod" and "my.mod" are the same GUID.
            if (Registered.Any(mod => string.Equals(mod.Guid, guid, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"'{guid}' is already registered with ModOptions.", nameof(guid));
            }

            var page = new ModPage(guid, title, description);
            Registered.Add(page);
            // Runs while the lock is still held, after the page is already in the list.
            Registry.OnRegistered(page);
            return page;
        }
    }

    private static readonly List<ModPage> Registered = [];

    /// <summary>
    /// Every registered mod, ModOptions first, the rest in title order.
    /// The read path copies the list, because another mod's plugin can register while the list is being walked.
    /// </summary>
    internal static List<ModPage> Mods
    {
        get
        {
            lock (Registered)
            {
                // Only an exact-case match on the ModOptions GUID is pinned first. OrderBy is
                // stable, so mods with equal titles keep their registration order.
                return Registered
                    .OrderBy(mod => mod.Guid == ModOptionsApi.Guid ? 0 : 1)
                    .ThenBy(mod => mod.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
        }
    }
}
