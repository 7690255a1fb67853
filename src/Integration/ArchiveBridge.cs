/*
 * Builds, at runtime, a set of classes for each mod in ModOptionsApi.Mods and registers them with
 * TheArchive as a module and a feature block. Generate filters the mods, applies the Harmony
 * hooks, then calls EmitMod once per mod. EmitMod builds the page classes first, recursing into
 * sub-pages, then the feature class whose static Settings property has the top page's type, then
 * the module class whose Init forwards to ArchiveFeatureBase.OnModuleInit. While emitting, it
 * fills ArchiveModel.Features, Bindings and Buttons. It also fills one HashSet of type names that
 * is shared by all mods, so generated names stay distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using TheArchive.Core;
using TheArchive.Core.Attributes.Feature;
using TheArchive.Core.Attributes.Feature.Members;
using TheArchive.Core.Attributes.Feature.Settings;
using TheArchive.Core.FeaturesAPI.Components;

namespace ModOptions.Integration;

/// <summary>
/// Turns every ModOptions entry into a page of TheArchive's own menu at runtime. Each mod
/// becomes its own feature block, built from a module and registered with TheArchive.
///
/// The classes are written with Reflection.Emit, each mod in its own dynamic assembly.
/// </summary>
internal static class ArchiveBridge
{
    /// <summary>
    /// The public get_/set_ accessors of the generated properties.
    /// </summary>
    private static readonly MethodAttributes PropertyMethod =
        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

    /// <summary>
    /// Attributes for methods that implement interface members: Final, Virtual and NewSlot make
    /// each one a sealed new slot that DefineMethodOverride then maps to the interface. Init clears
    /// SpecialName because it is an ordinary method, not an accessor.
    /// </summary>
    private static readonly MethodAttributes InterfaceMethod =
        MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual |
        MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;

    /// <summary>
    /// Registers a block for every mod. Returns how many were added.
    /// </summary>
    internal static int Generate()
    {
        // A mod gets a block only if it has rows of its own, or shows its info block and that
        // block has rows. Any other mod would yield an empty page.
        var mods = ModOptionsApi.Mods.Where(mod => mod.Rows.Count > 0 || (mod.ShowsInfo && mod.Info.Rows.Count > 0)).ToList();

        var harmony = new Harmony("Cyladex.ModOptions.TheArchive");

        // This call is not wrapped in Optional, so if it throws, Generate fails before any block
        // is registered.
        DynamicAssemblyFix.Apply(harmony);

        // Each hook goes through Optional, so a failing hook costs only the behaviour described in
        // its message.
        Optional("the menu shows TheArchive's saved values instead of the .cfg after it reloads settings",
            () => SettingsReloadHook.Apply(harmony));
        Optional("sliders show the handle position as their number", () => SliderShowHook.Apply(harmony));
        Optional("text fields save on Enter only", () => TextCommitHook.Apply(harmony));
        Optional("long labels stay on one line", () => LabelFitHook.Apply(harmony));

        // Shared across all mods so that type names are unique; if two guids sanitize to the same
        // text, the second mod gets names with a "_2" suffix.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var added = 0;
        foreach (var mod in mods)
        {
            // A mod whose emission or registration throws is logged and skipped, and the loop
            // moves on to the next mod.
            try
            {
                TheArchive.ArchiveMod.RegisterArchiveModule(EmitMod(mod, taken));
                added++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not add '{mod.Title}' to TheArchive's Mod Settings: {ex}");
            }
        }

        Plugin.Log.LogInfo($"Added {added} mod(s) to TheArchive's Mod Settings > Add-ons.");
        // The flag is true only when at least one block was registered.
        Registry.ArchiveGenerated = added > 0;
        return added;
    }

    /// <summary>
    /// Each of these is a small convenience rather than something the menu needs to work, so
    /// a failure is logged and skipped instead of costing the user all of their mod blocks.
    /// </summary>
    private static void Optional(string withoutIt, Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"A TheArchive menu improvement could not be applied ({withoutIt}): {ex.Message}");
        }
    }

    private static Type EmitMod(ModPage mod, HashSet<string> names)
    {
        // The title and guid are sanitized so the assembly name holds only ASCII letters, digits
        // and underscores; a title "My Mod!" becomes "My_Mod_".
        var assemblyName = Sanitize(mod.Title) + ".ModOptions." + Sanitize(mod.Guid);
        var module = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run)
            .DefineDynamicModule(assemblyName);

        // EmitFeature returns the created type, so its Settings property can be looked up with
        // reflection and stored together with the mod in ArchiveModel.Features.
        var feature = EmitFeature(module, mod, names);

        var modSettingsProperty = feature.GetProperty("Settings", BindingFlags.Public | BindingFlags.Static);
        ArchiveModel.Features[feature] = new ArchiveModel.FeatureInfo(mod, modSettingsProperty);

        // The group name is the assembly name plus ".ModuleGroup". The module's Init passes it to
        // TheArchive together with the raw, unsanitized guid.
        var groupTypeName = assemblyName + ".ModuleGroup";
        return EmitModule(module, "ModOptionsModule_" + Sanitize(mod.Guid), groupTypeName, mod.Guid);
    }

    // ---- the mod's feature block -------------------------------------------------

    private static Type EmitFeature(ModuleBuilder module, ModPage mod, HashSet<string> names)
    {
        var baseName = "ModOptions_" + Sanitize(mod.Guid);
        // The page is built first because the feature's Settings property is typed as the finished
        // page type.
        var settings = EmitPage(module, mod, baseName, names);

        // The base name also seeds the page names (baseName + "_Page"), so the feature and its
        // pages draw from the same pool of unique names.
        var feature = module.DefineType(
            Unique(baseName, names),
            TypeAttributes.Sealed | TypeAttributes.Public,
            typeof(ArchiveFeatureBase));

        // Generated classes are not saved through the features save system.
        feature.SetCustomAttribute(Attribute<DoNotSaveToConfig>());
        feature.SetCustomAttribute(Attribute<DisallowInGameToggle>());

        // The base class's non-public parameterless constructor; the emitted constructor only
        // chains to it.
        var baseConstructor = typeof(ArchiveFeatureBase).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!;
        var constructorIL = feature
            .DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes)
            .GetILGenerator();
        constructorIL.Emit(OpCodes.Ldarg_0);
        constructorIL.Emit(OpCodes.Call, baseConstructor);
        constructorIL.Emit(OpCodes.Ret);

        // A static property of the page type, marked FeatureConfig. Its getter and setter only
        // read and write a static field.
        var settingsProperty = DefineProperty(feature, "Settings", settings, isStatic: true);
        settingsProperty.SetCustomAttribute(Attribute<FeatureConfig>());

        return feature.CreateType()!;
    }

    /// <summary>A class holding the mod's rows, in display order.</summary>
    private static Type EmitPage(ModuleBuilder module, SettingsPage page, string baseName, HashSet<string> names)
    {
        var type = module.DefineType(Unique(baseName + "_Page", names), TypeAttributes.Sealed | TypeAttributes.Public);

        // Holds the rows that map to a property, as pairs of property name and row. They become
        // Bindings only after CreateType, because reflection needs the finished type rather than
        // the builders.
        var backed = new List<(string Property, SettingRow Row)>();
        var subPages = new List<(PropertyBuilder Property, Type Type)>();
        var buttons = new List<(PropertyBuilder Property, string Key)>();
        var labels = new List<(PropertyBuilder Property, string Text)>();
        // A HeaderRow makes no property of its own. Its FSHeader attribute waits here and is
        // attached to the next row that gets a property. A header at the end of the page is
        // dropped, and one before an unknown row carries past it.
        CustomAttributeBuilder pendingHeader = null;
        // Properties are named P0, P1 and so on in row order, and a file picker takes two numbers.
        // For rows Toggle, FilePicker, Slider the names are P0, P1 (text), P2 (browse button) and
        // P3.
        var counter = 0;

        // Only the top-level ModPage gets the info rows appended; sub-pages use their own rows
        // only.
        var settingRows = page is ModPage modPage
            ? page.Rows.Concat(InfoBlock.Rows(modPage, true))
            : page.Rows;

        foreach (var row in settingRows)
        {
            if (row is HeaderRow header)
            {
                pendingHeader = new CustomAttributeBuilder(
                    typeof(FSHeader).GetConstructor(new[] { typeof(string), typeof(bool) }),
                    new object[] { header.Label, true });
                continue;
            }

            var property = "P" + counter++;
            PropertyBuilder rowProperty;

            switch (row)
            {
                case SubPageRow subPage:
                {
                    // The sub-page is built and created before this type, so the constructor can
                    // emit newobj on its constructor. It shares baseName, so Unique names it
                    // "_Page_2", "_Page_3" and so on.
                    var subType = EmitPage(module, subPage.Target, baseName, names);
                    rowProperty = DefineProperty(type, property, subType, isStatic: false);
                    // The case breaks rather than continues, so a sub-page row is also described
                    // and added to the backed rows.
                    rowProperty.SetCustomAttribute(Attribute<FSUseDynamicSubmenu>());
                    subPages.Add((rowProperty, subType));
                    break;
                }

                case ButtonRow button:
                {
                    rowProperty = DefineProperty(type, property, typeof(FButton), isStatic: false);
                    // The key joins the unique type name and the property name, for example
                    // "ModOptions_x_Page.P3". The constructor passes the same key to CreateButton,
                    // and ArchiveModel.Buttons maps it to the button text and click handler.
                    var key = type.Name + "." + property;
                    ArchiveModel.Buttons[key] = (button.ButtonText, button.OnClick);
                    buttons.Add((rowProperty, key));
                    Describe(rowProperty, row, pendingHeader);
                    pendingHeader = null;
                    continue;
                }

                case LabelRow label:
                {
                    // A label gets no display name, tooltip or binding. Its text goes only to the
                    // FLabel constructor, and it can carry a pending header.
                    rowProperty = DefineProperty(type, property, typeof(FLabel), isStatic: false);
                    labels.Add((rowProperty, label.Label));
                    if (pendingHeader != null) rowProperty.SetCustomAttribute(pendingHeader);
                    pendingHeader = null;
                    continue;
                }

                case FilePickerRow picker:
                {
                    // The path itself is a bound, length-limited string like a TextRow. The browse
                    // button that follows has fixed texts and never takes the header.
                    var textProperty = DefineProperty(type, property, typeof(string), isStatic: false);
                    textProperty.SetCustomAttribute(MaxLength());
                    Describe(textProperty, row, pendingHeader);
                    pendingHeader = null;
                    backed.Add((property, row));

                    var browseProperty = "P" + counter++;
                    var browse = DefineProperty(type, browseProperty, typeof(FButton), isStatic: false);
                    var browseKey = type.Name + "." + browseProperty;
                    ArchiveModel.Buttons[browseKey] = ("Browse...", picker.Browse);
                    browse.SetCustomAttribute(DisplayName("Choose file"));
                    browse.SetCustomAttribute(Description("Pick a file on your computer."));
                    buttons.Add((browse, browseKey));
                    continue;
                }

                case SliderRow slider:
                    rowProperty = DefineProperty(type, property, typeof(float), isStatic: false);
                    rowProperty.SetCustomAttribute(Slider(slider));
                    break;

                case ToggleRow:
                    rowProperty = DefineProperty(type, property, typeof(bool), isStatic: false);
                    break;

                case DropdownRow dropdown:
                    // The property type is the row's enum type, so the dropdown shows that enum's
                    // values.
                    rowProperty = DefineProperty(type, property, dropdown.EnumType, isStatic: false);
                    break;

                case TextRow:
                    rowProperty = DefineProperty(type, property, typeof(string), isStatic: false);
                    rowProperty.SetCustomAttribute(MaxLength());
                    break;

                // Unknown row types get no property, and pendingHeader is not cleared.
                default:
                    continue;
            }

            Describe(rowProperty, row, pendingHeader);
            pendingHeader = null;
            backed.Add((property, row));
        }

        // The constructor has to be defined before CreateType seals the type.
        EmitConstructor(type, subPages, buttons, labels);

        var builtType = type.CreateType()!;

        // Properties are matched by name on the created type. Bindings keep the order of backed,
        // which is display order.
        var properties = builtType.GetProperties().ToDictionary(property => property.Name);
        ArchiveModel.Bindings[builtType] = backed
            .Select(item => new ArchiveModel.Binding(properties[item.Property], item.Row))
            .ToList();

        return builtType;
    }

    private static void Describe(PropertyBuilder property, SettingRow row, CustomAttributeBuilder header)
    {
        // The unit is added to the label only when the slider has unit text and no value text.
        // "Volume" with UnitText " dB " becomes "Volume (dB)".
        var label = row is SliderRow slider && !string.IsNullOrEmpty(slider.UnitText) && !slider.HasValueText
            ? row.Label + " (" + slider.UnitText.Trim() + ")"
            : row.Label;
        // A blank or whitespace label is replaced by a single space rather than passed through.
        property.SetCustomAttribute(DisplayName(string.IsNullOrWhiteSpace(label) ? " " : label));

        if (!string.IsNullOrEmpty(row.Tooltip))
        {
            property.SetCustomAttribute(Description(row.Tooltip));
        }

        if (row.NeedsRestart)
        {
            property.SetCustomAttribute(Attribute<RequiresRestart>());
        }

        if (header != null) property.SetCustomAttribute(header);
    }

    /// <summary>
    /// A constructor that builds the mod's sub-pages, buttons and labels.
    /// </summary>
    private static void EmitConstructor(
        TypeBuilder type,
        List<(PropertyBuilder Property, Type Type)> subPages,
        List<(PropertyBuilder Property, string Key)> buttons,
        List<(PropertyBuilder Property, string Text)> labels)
    {
        // The emitted constructor calls object's constructor and then fills the sub-page, button
        // and label properties. Each is a separate property, so emitting them group by group
        // instead of in display order does not matter.
        var constructor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes);
        var il = constructor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes)!);

        foreach (var (property, subType) in subPages)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj, subType.GetConstructor(Type.EmptyTypes)!);
            il.Emit(OpCodes.Call, property.SetMethod!);
        }

        // CreateButton is called with only the key on the stack, so it is static. The 'this'
        // pushed just before stays beneath its result for the setter call.
        var createButton = typeof(ArchiveFeatureBase).GetMethod("CreateButton")!;
        foreach (var (property, key) in buttons)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, key);
            il.Emit(OpCodes.Call, createButton);
            il.Emit(OpCodes.Call, property.SetMethod!);
        }

        var createLabel = typeof(FLabel).GetConstructor(new[] { typeof(string), typeof(string) })!;
        foreach (var (property, text) in labels)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, text);
            // The second FLabel constructor argument is passed as null.
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Newobj, createLabel);
            il.Emit(OpCodes.Call, property.SetMethod!);
        }

        il.Emit(OpCodes.Ret);
    }

    // ---- the module TheArchive loads ----------------------------------------------

    /// <summary>
    /// A module that hands the group name and the mod's guid to TheArchive when it is initialised.
    /// </summary>
    private static Type EmitModule(ModuleBuilder module, string typeName, string groupId, string guid)
    {
        // A plain object type that implements IArchiveModule.
        var type = module.DefineType(
            typeName,
            TypeAttributes.Sealed | TypeAttributes.Public,
            typeof(object),
            new[] { typeof(IArchiveModule) });

        // LocalizationService and Logger are only stored in and returned from private fields.
        ImplementProperty(type, typeof(IArchiveModule).GetProperty("LocalizationService")!);
        ImplementProperty(type, typeof(IArchiveModule).GetProperty("Logger")!);

        var initMethod = typeof(IArchiveModule).GetMethod("Init")!;
        // Init pushes no 'this'. It loads the group name and guid and calls the static
        // OnModuleInit, and DefineMethodOverride binds it to IArchiveModule.Init.
        var init = type.DefineMethod("Init", InterfaceMethod & ~MethodAttributes.SpecialName, typeof(void), Type.EmptyTypes);
        var il = init.GetILGenerator();
        il.Emit(OpCodes.Ldstr, groupId);
        il.Emit(OpCodes.Ldstr, guid);
        il.Emit(OpCodes.Call, typeof(ArchiveFeatureBase).GetMethod("OnModuleInit")!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(init, initMethod);

        type.DefineDefaultConstructor(MethodAttributes.Public);

        return type.CreateType()!;
    }

    /// <summary>
    /// An implementation of an interface property, backed by a private field.
    /// </summary>
    private static void ImplementProperty(TypeBuilder type, PropertyInfo contract)
    {
        var propertyType = contract.PropertyType;
        // Each interface property gets a private field named "_" plus the property name.
        var field = type.DefineField("_" + contract.Name, propertyType, FieldAttributes.Private);
        var property = type.DefineProperty(contract.Name, PropertyAttributes.None, propertyType, null);

        var getter = type.DefineMethod("get_" + contract.Name, InterfaceMethod, propertyType, Type.EmptyTypes);
        var getIL = getter.GetILGenerator();
        getIL.Emit(OpCodes.Ldarg_0);
        getIL.Emit(OpCodes.Ldfld, field);
        getIL.Emit(OpCodes.Ret);

        var setter = type.DefineMethod("set_" + contract.Name, InterfaceMethod, typeof(void), new[] { propertyType });
        var setIL = setter.GetILGenerator();
        setIL.Emit(OpCodes.Ldarg_0);
        setIL.Emit(OpCodes.Ldarg_1);
        setIL.Emit(OpCodes.Stfld, field);
        setIL.Emit(OpCodes.Ret);

        property.SetGetMethod(getter);
        property.SetSetMethod(setter);
        type.DefineMethodOverride(getter, contract.GetMethod!);
        type.DefineMethodOverride(setter, contract.SetMethod!);
    }

    private static PropertyBuilder DefineProperty(TypeBuilder type, string name, Type propertyType, bool isStatic)
    {
        // Each property is backed by a private field named "_" plus the property name. For a
        // static property the field is static, and the accessors use Ldsfld/Stsfld without a
        // 'this'.
        var field = type.DefineField("_" + name, propertyType, isStatic ? FieldAttributes.Static | FieldAttributes.Private : FieldAttributes.Private);
        var property = type.DefineProperty(name, PropertyAttributes.None, propertyType, null);
        var methodAttributes = isStatic ? PropertyMethod | MethodAttributes.Static : PropertyMethod;

        var getter = type.DefineMethod("get_" + name, methodAttributes, propertyType, Type.EmptyTypes);
        var il = getter.GetILGenerator();
        if (isStatic)
        {
            il.Emit(OpCodes.Ldsfld, field);
        }
        else
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
        }
        il.Emit(OpCodes.Ret);

        var setter = type.DefineMethod("set_" + name, methodAttributes, typeof(void), new[] { propertyType });
        il = setter.GetILGenerator();
        if (isStatic)
        {
            // A static setter has no 'this', so the new value is argument 0.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stsfld, field);
        }
        else
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
        }
        il.Emit(OpCodes.Ret);

        property.SetGetMethod(getter);
        property.SetSetMethod(setter);
        return property;
    }

    // ---- attributes --------------------------------------------------------------

    private static CustomAttributeBuilder Slider(SliderRow row)
    {
        // Percent style applies only to non-integer sliders; an integer Percent slider falls
        // through to IntMinMax with no decimals. OneDecimal and TwoDecimals round to their own
        // precision, and every other display also uses IntMinMax.
        var (style, round) = row.Display switch
        {
            SliderDisplay.Percent when !row.IsInteger => (FSSlider.SliderStyle.FloatPercent, FSSlider.RoundTo.TwoDecimal),
            SliderDisplay.OneDecimal => (FSSlider.SliderStyle.FloatOneDecimal, FSSlider.RoundTo.OneDecimal),
            SliderDisplay.TwoDecimals => (FSSlider.SliderStyle.FloatTwoDecimal, FSSlider.RoundTo.TwoDecimal),
            _ => (FSSlider.SliderStyle.IntMinMax, FSSlider.RoundTo.NoDecimal),
        };

        return new CustomAttributeBuilder(
            typeof(FSSlider).GetConstructor(new[]
            {
                typeof(float), typeof(float), typeof(FSSlider.SliderStyle), typeof(FSSlider.RoundTo),
            })!,
            new object[] { row.Minimum, row.Maximum, style, round });
    }

    private static CustomAttributeBuilder DisplayName(string text) =>
        new(typeof(FSDisplayName).GetConstructor(new[] { typeof(string) })!, new object[] { text });

    private static CustomAttributeBuilder Description(string text) =>
        new(typeof(FSDescription).GetConstructor(new[] { typeof(string) })!, new object[] { text });

    private static CustomAttributeBuilder MaxLength() =>
        new(typeof(FSMaxLength).GetConstructor(new[] { typeof(int) })!, new object[] { TextRow.MaximumLength });

    /// <summary>
    /// Only works for attribute types with a public parameterless constructor, which GetConstructor
    /// needs to find.
    /// </summary>
    private static CustomAttributeBuilder Attribute<T>() where T : Attribute =>
        new(typeof(T).GetConstructor(Type.EmptyTypes)!, Array.Empty<object>());

    private static string Sanitize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            // Non-ASCII letters count as invalid here too: "Café-1" becomes "Caf__1".
            builder.Append(char.IsLetterOrDigit(character) && character < 128 ? character : '_');
        }

        return builder.ToString();
    }

    private static string Unique(string name, HashSet<string> taken)
    {
        var candidate = name;
        var suffix = 2;
        // HashSet.Add both tests and reserves the name. If "A" is taken, the loop tries "A_2",
        // then "A_3", and keeps the first one that was free.
        while (!taken.Add(candidate))
        {
            candidate = $"{name}_{suffix++}";
        }

        return candidate;
    }
}
