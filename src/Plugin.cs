/*
 * Loads the mod and reads its three settings. It decides once whether mod settings go to
 * TheArchive's menu or to a tab in the game's own settings menu. It then registers the injected
 * types with IL2CPP, adds the per-frame Driver and applies the Harmony patches for that choice,
 * and registers its own settings through ModOptionsApi like any other mod. Once every plugin has
 * loaded, the registry starts, and in archive mode the bridge is generated; if no mod reaches
 * TheArchive, the vanilla tab takes over for the rest of the session.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace ModOptions;

/// <summary>
/// The soft dependency lets the plugin load with or without TheArchive, but loads TheArchive first
/// when it is present; BepInProcess limits loading to the game's executable.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(ArchiveGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("GTFO.exe")]
internal sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves as the Harmony id, the id under which ModOptions registers its own settings, and the
    /// .cfg file name given in the log message below.
    /// </summary>
    public const string GUID = "Cyladex.ModOptions";

    public const string NAME = "ModOptions";

    public const string VERSION = "1.0.0";

    /// <summary>TheArchive's BepInEx GUID. Never referenced by type, see ArchiveBridge.</summary>
    internal const string ArchiveGuid = "dev.SampleAuthor.gtfo.TheArchive";

    /// <summary>
    /// Created in Load before any branch, so FallBackToVanillaMenu can still patch through it later
    /// in the session.
    /// </summary>
    private static Harmony _harmony = null!;

    internal static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// True only when the menu is enabled, the integration is on and TheArchive is installed;
    /// FallBackToVanillaMenu can clear it later.
    /// </summary>
    internal static bool ArchiveMode { get; private set; }

    /// <summary>
    /// Set only by FallBackToVanillaMenu, once the archive attempt has produced nothing.
    /// </summary>
    internal static bool ArchiveFailed { get; private set; }

    /// <summary>True when TheArchive_Core is installed, whether or not the integration is on.</summary>
    internal static bool ArchiveInstalled { get; private set; }

    /// <summary>
    /// Copied once from the config in Load, so changing the setting only takes effect after a
    /// restart.
    /// </summary>
    internal static bool MenuEnabled { get; private set; }

    internal static BepInEx.Configuration.ConfigEntry<bool> ArchiveIntegration { get; private set; } = null!;

    internal static BepInEx.Configuration.ConfigEntry<bool> UppercaseLabels { get; private set; } = null!;

    public override void Load()
    {
        Log = base.Log;

        const string menuEnabledDesc =
            "Show the settings menu for every mod that uses ModOptions: the Mod Options tab, " +
            "or each mod's entry in TheArchive while TheArchive integration is on.\n" +
            "Off: no settings menu at all. Mods keep working, and their settings stay in their .cfg " +
            "files, which still apply when edited while the game runs.\n" +
            "Once off, it can only be turned back on in BepInEx/config/Cyladex.ModOptions.cfg. " +
            "Takes effect after restart.";
        // The value is read into a bool right away, so the toggle registered below changes the
        // .cfg but not this session's MenuEnabled.
        var menuEnabled = Config.Bind("Menu", "Enabled", true, menuEnabledDesc);
        MenuEnabled = menuEnabled.Value;

        var integrationDesc =
            "Show mod settings in TheArchive's menu instead of this tab: each mod gets its own entry under " +
            "Mod Settings > Add-ons. Needs the TheArchive_Core mod.";
        // The .cfg description gets the restart note, while the menu toggle below uses
        // integrationDesc, which may carry the not-installed note instead.
        var integration = Config.Bind("Integration", "TheArchive", false, integrationDesc + " Takes effect after restart.");
        ArchiveIntegration = integration;

        const string uppercaseDesc =
            "Show setting names in capital letters only, like the game's own settings.\n" +
            "Off: show them the way each mod wrote them.\n" +
            "Has no effect while TheArchive integration is on.";
        var uppercase = Config.Bind("Display", "Uppercase", true, uppercaseDesc);
        UppercaseLabels = uppercase;

        // A plain GUID lookup in the chainloader's plugin table, so TheArchive's types are never
        // loaded just to check for it.
        ArchiveInstalled = IL2CPPChainloader.Instance.Plugins.ContainsKey(ArchiveGuid);
        // All three conditions must hold; for example, menu on and integration on but nothing
        // installed gives false, and the error below is logged.
        ArchiveMode = MenuEnabled && integration.Value && ArchiveInstalled;
        if (MenuEnabled && integration.Value && !ArchiveInstalled)
        {
            Log.LogError("TheArchive integration is on, but TheArchive_Core is not installed. Falling back to the " +
                         "Mod Options tab in the game's settings menu.");
        }

        // Everything that runs inside Il2Cpp has to be registered before it is touched.
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<Driver>();
        // Registering the interface lets the injected object's pointer be wrapped as
        // iStringInputReceiver, which is what StringInputReceiver.AsReceiver does; the next three
        // registrations work the same way.
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UI.LifecycleHook>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UI.StringInputReceiver>(
            new Il2CppInterop.Runtime.Injection.RegisterTypeOptions
            {
                Interfaces = new[] { typeof(iStringInputReceiver) },
            });
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UI.FloatInputReceiver>(
            new Il2CppInterop.Runtime.Injection.RegisterTypeOptions
            {
                Interfaces = new[] { typeof(iFloatInputReceiver) },
            });
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UI.ClickAwayListener>(
            new Il2CppInterop.Runtime.Injection.RegisterTypeOptions
            {
                Interfaces = new[] { typeof(CellMenu.iCellMenuCursorInputAnywhereItem) },
            });
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UI.PopupController>(
            new Il2CppInterop.Runtime.Injection.RegisterTypeOptions
            {
                Interfaces = new[] { typeof(CellMenu.iCellMenuPopupController) },
            });
        // The component needs the Driver registration above to exist before it can be added.
        AddComponent<Driver>();

        // ModOptions lists its own settings through the same public API other mods use, so they
        // appear in whichever menu is active.
        var options = ModOptionsApi.Register(GUID, "Mod Options", "Where your mod settings appear and how they look.")
                                   .Author("Cyladex")
                                   .ConfigSectionsInMenuOrder();
        options.AddToggle(menuEnabled,
                          "Show settings menu",
                          menuEnabledDesc);
        // When TheArchive is missing, the label gains a warning-coloured note and the description
        // explains that the toggle does nothing.
        var archiveLabel = "TheArchive integration";
        if (!ArchiveInstalled)
        {
            archiveLabel += " " + UI.Visuals.Paint("(not installed)", UI.Visuals.Warning);
            integrationDesc += "\nTheArchive_Core is not installed, so this setting does nothing.";
        }

        options.AddToggle(integration, archiveLabel, integrationDesc);
        // UppercaseLabels holds this entry itself rather than a copied value, so readers can pick
        // up a change without a restart.
        options.AddToggle(uppercase,
                          "Uppercase letters",
                          null)
               .RestartNotRequired();

        _harmony = new Harmony(GUID);

        // Turned off, ModOptions touches nothing of the game's menu: no tab, nothing in TheArchive.
        if (!MenuEnabled)
        {
            Log.LogInfo($"Settings menu turned off ([Menu] Enabled = false in {GUID}.cfg): " +
                        "no Mod Options tab, nothing added to TheArchive.");
        }
        else
        {
            // Text fields are patched whatever mode is active.
            _harmony.PatchAll(typeof(UI.TextCommit));
            // Archive mode skips the vanilla patches here, which leaves FallBackToVanillaMenu free
            // to apply them once later.
            if (ArchiveMode)
            {
                Log.LogInfo("TheArchive integration on: each mod's settings go to its own entry in Mod Settings > Add-ons.");
            }
            else
            {
                _harmony.PatchAll(typeof(UI.VanillaMenu));
            }
        }

        // The Finished event fires after every plugin's Load, so the work in OnAllPluginsLoaded
        // sees the whole set of loaded mods.
        IL2CPPChainloader.Instance.Finished += OnAllPluginsLoaded;
        Log.LogInfo($"{NAME} {VERSION} loaded.");
    }

    public override bool Unload()
    {
        // Settings are saved before the patches are removed.
        ConfigSync.SaveAll();
        _harmony?.UnpatchSelf();
        return base.Unload();
    }

    private static void OnAllPluginsLoaded()
    {
        // The registry starts in every mode, including when the menu is off.
        Registry.Start();

        // Also returns when the menu is off, because ArchiveMode is false in that case.
        if (!ArchiveMode)
        {
            return;
        }

        StartArchive();
    }

    /// <summary>
    /// Kept in its own method, so TheArchive's types are only resolved when it runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartArchive()
    {
        // Stays 0 when Generate throws, so both an exception and an empty result lead to the
        // fallback.
        int added = 0;
        try
        {
            added = Integration.ArchiveBridge.Generate();
        }
        catch (Exception ex)
        {
            Log.LogError($"Could not add the settings to TheArchive: {ex}");
        }

        if (added == 0)
        {
            FallBackToVanillaMenu();
        }
    }

    /// <summary>
    /// Nothing reached TheArchive in this session, so ModOptions would have nowhere to show anything.
    /// Falls back to the tab in the game's own menu.
    /// </summary>
    private static void FallBackToVanillaMenu()
    {
        // Both flags keep these values for the rest of the session, since nothing here sets them
        // back.
        ArchiveMode = false;
        ArchiveFailed = true;
        Log.LogError("No mod could be added to TheArchive's menu. Falling back to the Mod Options tab in " +
                     "the game's settings menu.");

        try
        {
            // The vanilla patches were skipped in Load because archive mode was on, so this is the
            // first time they are applied; if it fails, only the error is logged and no tab
            // appears.
            _harmony?.PatchAll(typeof(UI.VanillaMenu));
        }
        catch (Exception ex)
        {
            Log.LogError($"Could not add the Mod Options tab either: {ex}");
        }
    }
}
