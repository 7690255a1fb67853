// Stand-in for TheArchive's plugin and module loader (TheArchive.ArchiveMod), for running ModOptions outside the game.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using TheArchive.Core;
using TheArchive.Core.FeaturesAPI;
using TheArchive.Core.Localization;
using TheArchive.Features.Dev;

namespace TheArchive;

/// <summary>TheArchive itself: loads modules, each bringing the features of its assembly into the Mod Settings tab.</summary>
[BepInPlugin(GUID, "TheArchive", "2025.1.0")]
public sealed class ArchiveMod : BasePlugin
{
    public const string GUID = "dev.SampleAuthor.gtfo.TheArchive";

    internal static IArchiveLogger Logger { get; private set; } = new ArchiveLogger("TheArchive");

    /// <summary>A load starts a new session: nothing registered, English, the tab patched in.</summary>
    public override void Load()
    {
        FeatureManager.Instance = new FeatureManager();
        FeatureGroups.Groups.Clear();
        FeatureInternal.All.Clear();
        LocalizationCoreService.CurrentLanguage = Language.English;
        ModSettings.Reset();

        ClassInjector.RegisterTypeInIl2Cpp<FloatReceiver>(new RegisterTypeOptions { Interfaces = new[] { typeof(iFloatInputReceiver) } });
        ClassInjector.RegisterTypeInIl2Cpp<StringReceiver>(new RegisterTypeOptions { Interfaces = new[] { typeof(iStringInputReceiver) } });
        new Harmony(GUID).Patch(AccessTools.Method(typeof(CM_PageSettings), nameof(CM_PageSettings.Setup)),
            postfix: new HarmonyMethod(typeof(ModSettings), nameof(ModSettings.OnPageSetup)));
    }

    /// <summary>Creates the module, gives it its logger and localization, runs its Init, then adds every feature of its assembly.</summary>
    public static void RegisterArchiveModule(Type moduleType)
    {
        var module = (IArchiveModule)Activator.CreateInstance(moduleType);
        module.Logger = new ArchiveLogger(moduleType.Assembly.GetName().Name);
        var localization = new ModuleLocalizationService(moduleType.Assembly);
        localization.Setup();
        module.LocalizationService = localization;

        // The group the module creates in its Init holds its features.
        FeatureGroups.ModuleGroup = null;
        module.Init();
        var group = FeatureGroups.ModuleGroup ?? FeatureGroups.GetOrCreateModuleGroup(moduleType.Assembly.GetName().Name, new GroupLocalization());

        foreach (var type in moduleType.Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Feature)) && !type.IsAbstract))
        {
            var feature = (Feature)Activator.CreateInstance(type);
            FeatureInternal.Create(feature, group);
            FeatureManager.Instance.RegisteredFeatures.Add(feature);
        }
    }
}
