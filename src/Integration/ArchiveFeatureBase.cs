/*
 * Connects generated mod pages to TheArchive's Feature system. Each concrete subclass is looked up
 * by its runtime type in ArchiveModel.Features, which gives it its page and a static settings
 * property. Init fills that settings object from config and subscribes to ConfigSync.Changed. Menu
 * edits go back through OnFeatureSettingChanged, and outside config changes come in through
 * OnConfigChanged, which refreshes the object, marks it dirty and updates any widgets already
 * shown. OnModuleInit and CreateButton are static helpers for group registration and buttons.
 */
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using CellMenu;
using HarmonyLib;
using ModOptions.UI;
using TheArchive.Core;
using TheArchive.Core.FeaturesAPI;
using TheArchive.Core.FeaturesAPI.Components;
using TheArchive.Core.FeaturesAPI.Settings;
using TheArchive.Core.Localization;
using TheArchive.Features.Dev;
using TheArchive.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ModOptions.Integration;

[EditorBrowsable(EditorBrowsableState.Never)]
public abstract class ArchiveFeatureBase : Feature
{
    // LocalizationCoreService.Get(uint, string), looked up once by name.
    private static MethodInfo? _localize;

    protected ArchiveFeatureBase() { }

    // Name and description come from the mod page this Feature was generated for.
    public override string Name => Generated.Mod.Title;
    public override string Description => Generated.Mod.Description ?? string.Empty;

    public override bool InlineSettingsIntoParentMenu => true;

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException if this subclass was never registered.
    /// Name, Description and every instance method depend on it, so registration must come first.
    /// </summary>
    private ArchiveModel.FeatureInfo Generated =>
        ArchiveModel.Features[GetType()];

    /// <summary>
    /// The property is static, so it is read with a null target. A null value throws here instead
    /// of letting later reflection fail less clearly.
    /// </summary>
    private object SettingsObject =>
        Generated.SettingsProperty.GetValue(null)
        ?? throw new InvalidOperationException("TheArchive did not create the settings object.");

    public static void OnModuleInit(string groupId, string guid)
    {
        // First throws if no page has this guid, so the page must be registered before its module
        // initialises.
        ModPage source = ModOptionsApi.Mods.First(page => page.Guid == guid);
        GroupLocalization localization = new();
        // The page has a single title and description, so every Language gets the same text.
        foreach (Language language in Enum.GetValues<Language>())
        {
            localization.DisplayName[language] = source.Title;
            localization.Description[language] = source.Description ?? string.Empty;
        }

        FeatureGroups.GetOrCreateModuleGroup(groupId, localization);
    }

    public static FButton CreateButton(string key)
    {
        (string Text, Action OnClick) button = ArchiveModel.Buttons[key];
        return new FButton(
            button.Text,
            key,
            () =>
            {
                // A failing callback is logged with its key and never propagates into the menu
                // code.
                try
                {
                    button.OnClick.Invoke();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Button '{key}' failed: {ex}");
                }
            },
            false);
    }

    public override void Init()
    {
        // Values are loaded before subscribing, so the first change notification already compares
        // against config-backed values.
        ArchiveModel.CopyFromConfig(SettingsObject);
        ConfigSync.Changed += OnConfigChanged;
    }

    internal void ReloadFromConfig()
    {
        // Unlike SettingsObject, a missing settings object is tolerated and ignored. When nothing
        // differs, MarkSettingsDirty is not called.
        object? current = Generated.SettingsProperty.GetValue(null);
        if (current is null || !ArchiveModel.DiffersFromConfig(current))
        {
            return;
        }
        ArchiveModel.CopyFromConfig(current);
        MarkSettingsDirty(current);
    }

    // A setting bound to a known row is written back on its own; anything else writes the
    // whole settings object.
    public override void OnFeatureSettingChanged(FeatureSetting? setting)
    {
        // RowOf matches by the property's declaring type and name. A null setting, or a property
        // with no binding, falls through to a full write of every field.
        if (setting?.Prop is { } property &&
            ArchiveModel.RowOf(property) is { } row)
        {
            ArchiveModel.WriteToConfig(row, setting.GetValue());
            return;
        }
        ArchiveModel.CopyToConfig(SettingsObject);
    }

    /// <summary>
    /// Flattens submenus recursively. Only leaf settings are yielded, never the submenu itself, and
    /// a submenu without a helper contributes nothing.
    /// </summary>
    private static IEnumerable<FeatureSetting> AllSettings(IEnumerable<FeatureSetting> settings)
    {
        foreach (FeatureSetting setting in settings)
        {
            if (setting is SubmenuSetting submenu)
            {
                if (submenu.SettingsHelper is { } nested)
                {
                    foreach (FeatureSetting inner in AllSettings(nested.Settings))
                    {
                        yield return inner;
                    }
                }
                continue;
            }
            yield return setting;
        }
    }

    // Changes from elsewhere are pulled into the settings object and the open menu.
    private void OnConfigChanged(HashSet<ConfigEntryBase>? changed)
    {
        // A null set is treated as possibly relevant. Otherwise the page reacts only if one of its
        // own entries is in the set.
        if (changed is { } && !Generated.Entries.Overlaps(changed))
        {
            return;
        }
        object settings = SettingsObject;
        // Returning early when values already match avoids needless dirty marks and widget resets.
        if (!ArchiveModel.DiffersFromConfig(settings))
        {
            return;
        }
        ArchiveModel.CopyFromConfig(settings);
        MarkSettingsDirty(settings);
        UpdateWidgets(SettingsHelpers.SelectMany(helper => helper.Settings));
    }

    // Pushes the current values into a menu that is already on screen. Everything is
    // best-effort and a missed update is cosmetic, never fatal.
    private static void UpdateWidgets(IEnumerable<FeatureSetting> settings)
    {
        foreach (FeatureSetting setting in AllSettings(settings))
        {
            // The extra == null check catches destroyed Unity objects, which compare equal to null
            // even though the reference is not null.
            if (setting.CM_SettingsItem is not CM_SettingsItem item || item == null)
            {
                continue;
            }
            try
            {
                switch (setting)
                {
                    case StringSetting:
                        UpdateTextField(item, setting.GetValue()?.ToString() ?? string.Empty);
                        break;
                    case BoolSetting:
                        // A null or non-bool value shows as Off.
                        UpdateToggle(item, setting.GetValue() is true);
                        break;
                    case NumberSetting:
                        UpdateSlider(item, setting.GetValue());
                        break;
                    case EnumSetting enumSetting:
                        UpdateDropdown(item, enumSetting.GetCurrentEnumKey());
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Could not refresh '{setting.DisplayName}': {ex.Message}");
            }
        }
    }

    private static void UpdateTextField(CM_SettingsItem item, string value)
    {
        CM_SettingsInputField? field = item.GetComponentInChildren<CM_SettingsInputField>(true);
        // The field is left alone while it is reading input or when TextCommit.Refresh returns
        // true.
        if (field == null || field.m_readingActive || TextCommit.Refresh(field))
        {
            return;
        }
        field.m_currentValue = value;
        field.m_lastValue = value;
        field.m_text.SetText(value);
    }

    private static void UpdateToggle(CM_SettingsItem item, bool value)
    {
        if (item.m_inputAlign == null ||
            item.m_inputAlign.GetComponentInChildren<CM_Item>(true) is not { } toggle ||
            toggle == null)
        {
            return;
        }

        // Localize returns the English fallback whenever the lookup is unavailable.
        toggle.GetComponentInChildren<TextMeshPro>(true)
            ?.SetText(value ? Localize(6, "On") : Localize(7, "Off"));
        toggle.ChangeColorCMItem(value ? ModSettings.GREEN : ModSettings.RED);
    }

    private static void UpdateDropdown(CM_SettingsItem item, string? name)
    {
        if (name is null || item.m_inputAlign == null ||
            item.m_inputAlign.GetComponentInChildren<CM_Item>(true) is not { } dropdown ||
            dropdown == null)
        {
            return;
        }
        dropdown.SetText(name);
    }

    private static void UpdateSlider(CM_SettingsItem item, object? value)
    {
        // Non-float values are ignored. When SliderShowHook.Reset returns true, the scroll
        // receiver is not reset as well.
        if (value is not float || SliderShowHook.Reset(item))
        {
            return;
        }
        if (item.GetComponentInChildren<CM_SettingScrollReceiver>(true) is { } slider && slider != null)
        {
            slider.ResetValue();
        }
    }

    private static string Localize(uint id, string fallback)
    {
        try
        {
            // The method is resolved once and cached. If the lookup yields null, the cache stays
            // null and the lookup is retried on the next call. Any exception returns the fallback.
            _localize ??= AccessTools.Method(
                AccessTools.TypeByName("TheArchive.Core.Localization.LocalizationCoreService"),
                "Get",
                [typeof(uint), typeof(string)]);
            // A null or non-string result also yields the fallback.
            return _localize?.Invoke(null, [id, fallback]) as string ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
