using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ModOptions;
// Runtime handling of the config files behind registered settings rows.
//
// Three things, done once for every file a mod's config lands in:
//
//   1. SAVE AFTER CHANGE. Every distinct ConfigFile first appearing behind a
//      registered row stops saving on every assignment; a change instead
//      queues a save shortly after, and SaveAll flushes pending saves at once.
//
//   2. PICK UP OUTSIDE EDITS. Whatever wrote to the file while the game ran -
//      a mod rewriting it, the player hand-editing - is applied to the live
//      entries and logged. The file watcher keys on the file's content, not
//      its timestamp, so our own saves are not taken for outside edits.
//
//   3. SECTION ORDER. Files of mods that ask for it have their sections kept
//      in the order the rows were registered in, rather than the order the
//      entries were defined in.

internal static class ConfigSync
{


	// ---------------------------------------------------------------- changes

	/// <summary>Raised when a setting changed, for any reason - from the game UI, from
	/// another mod, or by the user editing the config file. <c>null</c> means a whole
	/// file was reloaded, so anything may have changed.</summary>
	internal static event System.Action<HashSet<ConfigEntryBase>>? Changed;

	/// <summary>Guards the pending queue. BepInEx fires change callbacks from whichever
	/// thread set the value, so the queue is swapped whole under this lock when
	/// forwarding, so nothing is dropped or published twice.</summary>
	private static readonly object ChangeLock = new();
	/// <summary>
	/// Double buffer: RaiseChanged hands this set to subscribers and takes the spare in its place,
	/// so no set is allocated per batch.
	/// </summary>
	private static HashSet<ConfigEntryBase> _pendingChanges = new();
	private static HashSet<ConfigEntryBase> _raisedChanges = new();
	private static readonly Stopwatch Clock = Stopwatch.StartNew();
	private static readonly Dictionary<ConfigFile, ManagedFile> Managed = new();
	private static readonly HashSet<ConfigFile> Observed = new();
	private static ManagedFile[] _ticking = Array.Empty<ManagedFile>();
	/// <summary>
	/// An outside edit is read only once the watcher has been quiet this long, so a write that
	/// fires several events is read once, when finished.
	/// </summary>
	private const long DebounceMilliseconds = 300;
	/// <summary>
	/// Each change pushes the save this far out again: changes at 0, 100 and 200 ms save once, at
	/// 700 ms.
	/// </summary>
	private const long SaveDelayMilliseconds = 500;
	/// <summary>
	/// Volatile because MarkChanged sets it from any thread and Tick reads it on the game thread.
	/// </summary>
	private static volatile bool _valuesChanged;
	/// <summary>
	/// Read and written only under ChangeLock.
	/// </summary>
	private static bool _everythingChanged;

	/// <summary>Registers a config object's callbacks, once per file. BepInEx fires them
	/// from whichever thread set the value.</summary>
	internal static void Observe(ConfigFile file)
	{
		// Add is false for a file seen before, so its handlers are attached once.
		if (!Observed.Add(file))
			return;
		file.SettingChanged += (_, args) => MarkChanged(args.ChangedSetting);
		file.ConfigReloaded += (_, __) => MarkChanged(null);
	}

	/// <summary>Folds a change (or, with <c>null</c>, a mass reload) into the pending queue -
	/// from whichever thread BepInEx fired it on.</summary>
	private static void MarkChanged(ConfigEntryBase? entry)
	{
		lock (ChangeLock)
		{
			if (entry == null)
				_everythingChanged = true;
			else
				_pendingChanges.Add(entry);
		}
		// Set after the lock. RaiseChanged clears it before swapping, so a change landing between
		// the two still sets it again and is raised next tick.
		_valuesChanged = true;
	}

	/// <summary>Gives a config object the things it gets behind [ModOptions]: its
	/// entries save shortly after a value changes, outside edits are picked up, and the
	/// file's sections follow registration order rather than definition order.</summary>
	internal static void Manage(ConfigFile file)
	{
		if (Managed.ContainsKey(file))
			return;
		try
		{
			// If construction throws, the file stays out of Managed, and a later Manage call tries
			// again.
			Managed[file] = new ManagedFile(file);
			// Tick and SaveAll loop over this snapshot, so Manage or Release during a loop changes
			// nothing under it.
			_ticking = Managed.Values.ToArray();
		}
		catch (Exception error)
		{
			Plugin.Log.LogWarning($"Could not manage '{file.ConfigFilePath}': {error.Message}");
		}
	}

	/// <summary>Stops managing a config object's file, saving what is pending and
	/// restoring its own save-on-set setting.</summary>
	internal static void Release(ConfigFile file)
	{
		if (!Managed.Remove(file, out var managed))
			return;
		_ticking = Managed.Values.ToArray();
		// Removed first, then disposed, which saves what is pending and restores save-on-set.
		managed.Dispose();
	}


	// ------------------------------------------------------------------ tick

	/// <summary>Drives every managed file - the debounced save, the outside-edit
	/// detection, and the change notification.</summary>
	internal static void Tick()
	{
		var now = Clock.ElapsedMilliseconds;
		foreach (var managed in _ticking)
		{
			// One failing file does not stop the others from ticking.
			try { managed.Tick(now); }
			catch (Exception error)
			{
				Plugin.Log.LogWarning($"Config handling for '{managed.Path}' failed: {error.Message}");
			}
		}

		// After the files tick, so values a reload applied this tick are announced in the same
		// tick.
		if (_valuesChanged)
			RaiseChanged();
	}

	/// <summary>Notifies everyone a value changed - once per batch, with which entries.</summary>
	private static void RaiseChanged()
	{
		_valuesChanged = false;

		// Swap under the lock, then notify outside it: a subscriber that edits a
		// setting of its own re-enters MarkChanged, and must land in the next
		// batch - queued behind this notification, not lost.
		bool everything;
		HashSet<ConfigEntryBase> batch;
		lock (ChangeLock)
		{
			everything = _everythingChanged;
			_everythingChanged = false;
			batch = _pendingChanges;
			_pendingChanges = _raisedChanges;
			_raisedChanges = batch;
		}

		try
		{
			// A reload wins: subscribers get null, and the single entries queued with it are
			// dropped with the batch.
			if (everything || batch.Count > 0)
				Changed?.Invoke(everything ? null : batch);
		}
		finally
		{
			// Cleared even when a subscriber throws, so the set goes back as the spare, empty.
			batch.Clear();
		}
	}

	/// <summary>Saves every file with a pending save now.</summary>
	internal static void SaveAll()
	{
		foreach (var managed in _ticking)
			if (managed.SavePending)
				managed.Save();
	}

	/// <summary>Keeps one managed file: save on actual change, pick up outside edits,
	/// keep the author's sections in order.</summary>
	private sealed class ManagedFile : IDisposable
	{
		private readonly ConfigFile _file;
		private readonly FileSystemWatcher? _watcher;
		/// <summary>
		/// Restored on Dispose.
		/// </summary>
		private readonly bool _savedOnSetBefore;
		/// <summary>
		/// Written from watcher threads with Interlocked only; 0 means no outside edit pending.
		/// </summary>
		private long _fileDirtyAt;
		/// <summary>
		/// 0 means no save pending.
		/// </summary>
		private long _saveDueAt;
		/// <summary>
		/// Volatile because SettingChanged may fire on any thread.
		/// </summary>
		private volatile bool _valuesDirty;
		/// <summary>
		/// True while file values are applied, so those sets do not queue a save of what was just
		/// read.
		/// </summary>
		private bool _applying;
		/// <summary>
		/// The last text known to be on disk, our own writes included; our saves are not taken for
		/// outside edits.
		/// </summary>
		private string? _knownContent;

		internal ManagedFile(ConfigFile file)
		{
			_file = file;
			Path = file.ConfigFilePath;
			_savedOnSetBefore = file.SaveOnConfigSet;
			// The baseline against which later reads are compared.
			_knownContent = ReadText();

			file.SaveOnConfigSet = false;
			file.SettingChanged += OnSettingChanged;

			// Any reorder write updates _knownContent, so it does not read back as an outside
			// edit.
			WriteInMenuOrder();
			_watcher = Watch();
		}

		private FileSystemWatcher? Watch()
		{
			FileSystemWatcher? watcher = null;
			try
			{
				var directory = System.IO.Path.GetDirectoryName(Path);
				// Without a directory there is no watcher; saving still works.
				if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
					return null;
				watcher = new FileSystemWatcher(directory, System.IO.Path.GetFileName(Path))
				{
					NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
				};
				watcher.Changed += (_, __) => MarkFileDirty();
				// Created and Renamed catch writers that replace the file rather than write into
				// it.
				watcher.Created += (_, __) => MarkFileDirty();
				watcher.Renamed += (_, __) => MarkFileDirty();
				watcher.EnableRaisingEvents = true;
				return watcher;
			}
			catch (Exception error)
			{
				watcher?.Dispose();
				Plugin.Log.LogWarning($"Could not watch '{Path}' for outside edits; it is still saved: {error.Message}");
				return null;
			}
		}

		internal string Path { get; }

		internal bool SavePending => _saveDueAt != 0 || _valuesDirty;

		internal void Tick(long now)
		{
			if (_valuesDirty)
			{
				_valuesDirty = false;
				// Each change restarts the save delay.
				_saveDueAt = now + SaveDelayMilliseconds;
			}

			var fileDirtyAt = Interlocked.Read(ref _fileDirtyAt);
			// No reload while a save is pending: the save rewrites the file from live values, and
			// the reread then matches _knownContent, so an edit made in that window gives way to
			// them.
			if (fileDirtyAt != 0 && now - fileDirtyAt >= DebounceMilliseconds && !SavePending)
			{
				// Clears only if no newer watcher event arrived since the read; a newer one gets
				// its own debounce.
				Interlocked.CompareExchange(ref _fileDirtyAt, 0, fileDirtyAt);
				ReloadIfEditedOutside(now);
			}

			if (_saveDueAt != 0 && now >= _saveDueAt)
				Save();
		}

		internal void Save()
		{
			// Cleared first, so a failing save is not retried every tick, only after the next
			// change.
			_saveDueAt = 0;
			_valuesDirty = false;
			try
			{
				_file.Save();
				// The watcher event from this write then matches and is ignored.
				_knownContent = ReadText();
				// The file was just written in definition order, so it is reordered after every
				// save.
				WriteInMenuOrder();
			}
			catch (Exception error)
			{
				Plugin.Log.LogWarning($"Could not save '{Path}': {error.Message}");
			}
		}

		public void Dispose()
		{
			if (SavePending)
				Save();
			_watcher?.Dispose();
			_file.SettingChanged -= OnSettingChanged;
			_file.SaveOnConfigSet = _savedOnSetBefore;
		}


		// ------------------------------------------------------------ details

		/// <summary>Rewrites the cfg so the file's sections follow registration order
		/// rather than definition order. Called when the file is first managed and
		/// after each save.</summary>
		private void WriteInMenuOrder()
		{
			if (_knownContent == null)
				return;
			var order = SectionOrder.ForFile(_file);
			if (order == null)
				return;
			var reordered = SectionOrder.Apply(_knownContent, order);
			// Unchanged text is not written, so no watcher event follows.
			if (reordered == _knownContent)
				return;
			try
			{
				File.WriteAllText(Path, reordered, new System.Text.UTF8Encoding(false));
				// Keeps the watcher event from this write from reading as an outside edit.
				_knownContent = reordered;
			}
			catch (Exception error)
			{
				Plugin.Log.LogDebug($"Could not reorder '{Path}': {error.Message}");
			}
		}

		private void OnSettingChanged(object sender, SettingChangedEventArgs args)
		{
			if (!_applying)
				_valuesDirty = true;
			// else: the values come from the file itself, in ReloadIfEditedOutside
		}

		private void ReloadIfEditedOutside(long now)
		{
			var content = ReadText();
			if (content == null)
			{
				// Unreadable for now: look again later, unless it is gone.
				if (File.Exists(Path))
					Interlocked.CompareExchange(ref _fileDirtyAt, now, 0);
				return;
			}
			// Our own writes, and writes that changed nothing, end here.
			if (content == _knownContent)
				return;
			// Taken before applying, so text with a bad value is not applied again on every event.
			_knownContent = content;

			var parsed = Parse(content);
			var applied = 0;
			_applying = true;
			try
			{
				// Only defined entries are set; keys in the text with no definition are ignored,
				// entries missing from the text keep their live values.
				foreach (var definition in _file.Keys.ToList())
				{
					if (!parsed.TryGetValue(definition, out var serialized))
						continue;
					var entry = _file[definition];
					var before = entry.BoxedValue;
					try { entry.SetSerializedValue(serialized); }
					catch (Exception error)
					{
						Plugin.Log.LogWarning($"'{definition}' in '{System.IO.Path.GetFileName(Path)}' has an invalid value '{serialized}': {error.Message}");
						continue;
					}
					// Counts values that actually changed, not every key read.
					if (!Equals(before, entry.BoxedValue))
						applied++;
				}
			}
			finally
			{
				_applying = false;
			}

			if (applied > 0)
				Plugin.Log.LogInfo($"{System.IO.Path.GetFileName(Path)} was edited outside the game: {applied} value(s) applied.");
		}

		/// <summary>Every key=value pair in a cfg, in BepInEx's own format.</summary>
		private static Dictionary<ConfigDefinition, string> Parse(string content)
		{
			var parsed = new Dictionary<ConfigDefinition, string>();
			var section = string.Empty;
			// Trim below also drops the '\r' of CRLF endings.
			foreach (var raw in content.Split('\n'))
			{
				var line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
					continue;
				if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
				{
					section = line[1..^1].Trim();
					continue;
				}
				var separator = line.IndexOf('=');
				// Skips lines without '=' and lines whose key would be empty.
				if (separator <= 0)
					continue;
				var key = line[..separator].Trim();
				// Everything after the first '=': "A = b=c" gives key "A", value "b=c". A repeated
				// key keeps its last value.
				var value = line[(separator + 1)..].Trim();
				try { parsed[new ConfigDefinition(section, key)] = value; }
				catch (ArgumentException) { /* name the chars do not allow */ }
			}
			return parsed;
		}

		/// <summary>The file's text, or <c>null</c> while it cannot be read - between
		/// BepInEx's truncate and its write, most of all.</summary>
		private string? ReadText()
		{
			try
			{
				// Shares read, write and delete, so reading does not block BepInEx or another
				// writer.
				using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete);
				using var reader = new StreamReader(stream);
				return reader.ReadToEnd();
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>Watcher callbacks arrive on a thread pool thread; only an interlocked
		/// timestamp is touched there. Never 0 - that is the "nothing pending" value.</summary>
		private void MarkFileDirty() => Interlocked.Exchange(ref _fileDirtyAt, Math.Max(1, Clock.ElapsedMilliseconds));
	}

	/// <summary>Orders a cfg's sections by the order their rows were registered in.
	/// Sections no row names follow in their own order, and the text before the first
	/// section stays on top.</summary>
	internal static class SectionOrder
	{
		internal static List<string>? ForFile(ConfigFile file)
		{
			var order = new List<string>();
			// Only mods asking for it; a section takes the place of its first registered row,
			// across those mods.
			foreach (var mod in ModOptionsApi.Mods.Where(mod => mod.SectionsInMenuOrder))
				foreach (var row in Registry.AllRows(mod))
					if (row.Entry is { } entry && entry.ConfigFile == file && !order.Contains(entry.Definition.Section))
						order.Add(entry.Definition.Section);
			// null means nothing to order, and the file is left as written.
			return order.Count > 0 ? order : null;
		}

		internal static string Apply(string content, List<string> order)
		{
			var preamble = new System.Text.StringBuilder();
			var sections = new List<(string Name, System.Text.StringBuilder Text)>();
			for (var position = 0; position < content.Length;)
			{
				var end = content.IndexOf('\n', position);
				// Each line keeps its own ending; the last line may have none.
				end = end < 0 ? content.Length : end + 1;
				var raw = content[position..end];
				var line = raw.Trim();
				if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
					sections.Add((line[1..^1].Trim(), new System.Text.StringBuilder()));
				(sections.Count == 0 ? preamble : sections[^1].Text).Append(raw);
				position = end;
			}
			// With fewer than two sections there is nothing to reorder, and the same text comes
			// back, so no write follows.
			if (sections.Count < 2)
				return content;
			var writer = new System.Text.StringBuilder(preamble.ToString());
			foreach (var item in sections.Select((block, index) => (block, index))
				.OrderBy(item =>
				{
					var known = order.IndexOf(item.block.Name);
					// Unnamed sections sort after every named one, keeping their file order: order
					// [B, A] on file A, C, B gives B, A, C.
					return known < 0 ? order.Count + item.index : known;
				}))
				writer.Append(item.block.Text);
			return writer.ToString();
		}
	}
}
