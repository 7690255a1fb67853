// Stand-in for GTFO's game data (GameData.GameDataInit, GameDataBlockBase, TextDataBlock), for running ModOptions outside the game.
using System.Runtime.CompilerServices;

namespace GameData;

/// Loads the game's data blocks at start.
public static class GameDataInit
{
    /// The ids of the game's own texts the settings page names its tabs with.
    internal const uint DisplayTextId = 1000, SoundTextId = 1001;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize()
    {
        Text(DisplayTextId, "Display");
        Text(SoundTextId, "Sound");
    }

    private static void Text(uint id, string english) => GameDataBlockBase<TextDataBlock>.AddBlock(
        new TextDataBlock { name = english, internalEnabled = true, persistentID = id, English = english }, -1);
}

/// One kind of data block, each block known by its persistent id.
public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
{
    private static readonly Dictionary<uint, T> Blocks = new();

    public string name;
    public bool internalEnabled;
    public uint persistentID;

    public static bool HasBlock(uint id) => Blocks.ContainsKey(id);

    /// A block with the same id is replaced.
    public static void AddBlock(T block, int fileIndex) => Blocks[block.persistentID] = block;

    /// The block with that id, or null.
    public static T GetBlock(uint id) => Blocks.GetValueOrDefault(id);
}

/// A text in every language; English here.
public class TextDataBlock : GameDataBlockBase<TextDataBlock>
{
    public string English;
    public bool SkipLocalization;
}
