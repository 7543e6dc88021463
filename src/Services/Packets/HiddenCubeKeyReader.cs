/*
 * Keeps a running total of the hidden-cube key items in bag 1, built from byte messages. A full
 * snapshot or an import resets the state and marks it confirmed. Update batches then replace
 * stacks by UID, but only once the state is confirmed. Stacks are stored by slot position and
 * counted by Recount. Value stays null whenever the total can't be trusted: before any snapshot,
 * after an unreadable batch that mentions a key, or when the sum overflows uint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDropTracker.Services.Packets;

internal sealed class HiddenCubeKeyReader
{
	internal const int Unbound = 610900001;
	internal const int CharacterBound = 630900003;
	internal const int AccountBound = 660900003;
	/// <summary>
	/// Keyed by slot position, and holds only bag-1 stacks. The fallback in ApplyUpdates can store
	/// non-key items here, so readers filter with IsKey.
	/// </summary>
	readonly Dictionary<uint, Entry> _bag = new();
	/// <summary>
	/// Set only by a successful snapshot or an Import. Until then, updates are parsed but not
	/// applied.
	/// </summary>
	bool _confirmed;
	internal uint? Value { get; private set; }

	/// <summary>
	/// Returns null while unconfirmed, so an unknown balance is never saved as a real one.
	/// </summary>
	internal SavedStack[] Export() =>
		_confirmed
			? _bag.Values.Where(e => IsKey(e.Item)).Select(e => new SavedStack(e.Uid, e.Item, e.Count, e.Bag, e.Position)).ToArray()
			: null;

	/// <summary>
	/// Keeps only bag-1 key stacks and then trusts the list as complete. An empty array therefore
	/// gives a confirmed Value of 0.
	/// </summary>
	internal void Import(SavedStack[] stacks)
	{
		Reset();
		foreach (var stack in stacks)
			if (stack.Bag == 1 && IsKey(stack.Item))
				_bag[stack.Position] = new Entry(stack.Uid, stack.Item, stack.Count, stack.Bag, stack.Position);
		_confirmed = true;
		Recount();
	}

	internal void Reset()
	{
		_bag.Clear();
		_confirmed = false;
		Value = null;
	}

	internal bool ApplySnapshot(ReadOnlySpan<byte> message)
	{
		// Reset comes first, so a rejected snapshot leaves Value null rather than stale.
		Reset();
		if (!TryEntries(message, true, out var entries)) return false;
		foreach (var entry in entries) if (entry.Bag == 1) _bag.Add(entry.Position, entry);
		_confirmed = true;
		Recount();
		return true;
	}

	internal bool ApplyUpdates(ReadOnlySpan<byte> message)
	{
		if (!TryEntries(message, false, out var entries))
		{
			// A malformed batch that contains any key item id may have changed the balance, so the
			// total is dropped. A batch without one leaves it alone.
			if (MentionsKey(message)) Reset();
			return false;
		}
		// Returns true here because the batch was readable, even though nothing was applied.
		if (!_confirmed) return true;
		// A held stack missing from the parsed entries may now hold a non-key item, which the key
		// scan skips. Its UID is searched for directly in the bytes, and the stack layout is read
		// from that spot.
		foreach (var held in _bag.Values.ToArray())
		{
			if (entries.Any(e => e.Uid == held.Uid)) continue;
			Span<byte> needle = stackalloc byte[8];
			System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(needle, held.Uid);
			int at = message.IndexOf(needle);
			if (at >= 5 && at + 25 <= message.Length)
			{
				byte bag = message[at + 20];
				ulong count = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(message.Slice(at + 12, 8));
				if (bag is 1 or 4 or 11 or 15 && count <= uint.MaxValue)
					entries.Add(new Entry(
						held.Uid,
						System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(at + 8, 4)),
						(uint)count,
						bag,
						System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(message.Slice(at + 21, 4))));
			}
		}
		// Each entry removes every position holding its UID before it is stored. A moved stack is
		// therefore not counted twice, and a zero count or a bag other than 1 just removes it.
		foreach (var entry in entries)
		{
			foreach (uint position in _bag.Where(x => x.Value.Uid == entry.Uid).Select(x => x.Key).ToArray())
				_bag.Remove(position);
			if (entry.Bag == 1 && entry.Count != 0) _bag[entry.Position] = entry;
		}
		Recount();
		return true;
	}

	void Recount()
	{
		// The sum uses a ulong, so it can't wrap. For example, uint.MaxValue plus 1 exceeds the
		// limit, and Value becomes null.
		ulong total = _bag.Values.Where(e => IsKey(e.Item)).Aggregate(0UL, (t, e) => t + e.Count);
		Value = _confirmed && total <= uint.MaxValue ? (uint)total : null;
	}

	internal static bool IsKey(int item) =>
		item is >= 600900001 and <= 600900003 || item == Unbound || item == CharacterBound || item == AccountBound;

	static bool MentionsKey(ReadOnlySpan<byte> message)
	{
		// Checks every byte offset, not only entry boundaries, because the message structure is
		// unknown here.
		for (int i = 0; i + 4 <= message.Length; i++)
			if (IsKey(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(i, 4)))) return true;
		return false;
	}

	/// <summary>
	/// Scans for key item ids and reads each stack around them: UID 8 bytes before, then count, bag
	/// and position after. Any implausible field or repeated UID rejects the whole message instead
	/// of skipping the stack.
	/// </summary>
	static bool TryEntries(ReadOnlySpan<byte> message, bool snapshot, out List<Entry> entries)
	{
		entries = new();
		int first;
		if (snapshot)
		{
			if (message.Length < 41 || message[0] != 17 || message[1] != 86 || message[2] != 16 || message[3] != 2)
				return false;
			int index = 4, shift = 0;
			byte b;
			// Skips a 7-bit variable-length integer of at most 5 bytes. One more byte after it is
			// also skipped when first is set.
			do
			{
				if (index >= message.Length || shift > 28) return false;
				b = message[index++]; shift += 7;
			} while ((b & 128) != 0);
			first = index + 1;
		}
		else
		{
			if (message.Length < 43 || message[0] != 27 || message[1] != 86 || message[2] < 1) return false;
			first = 5;
		}
		var seen = new System.Collections.Generic.HashSet<ulong>();
		// Starts 8 bytes in so that a UID fits before the item id. Non-key stacks are passed over
		// byte by byte.
		for (int o = first + 8; o + 17 <= message.Length; o++)
		{
			int item = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(o, 4));
			if (!IsKey(item)) continue;
			int item0 = o - 8;
			ulong uid = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(message.Slice(item0, 8));
			ulong count = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(message.Slice(o + 4, 8));
			byte bag = message[o + 12];
			uint position = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(message.Slice(o + 13, 4));
			// Bytes 4 and 7 of the UID must be zero. This, with the bag, count and position
			// limits, keeps stray matches in other data from being taken as stacks.
			if (message[item0 + 4] != 0 || message[item0 + 7] != 0 || uid == 0 || count > uint.MaxValue ||
				bag is not (1 or 4 or 11 or 15) || position > 2048)
				return false;
			if (!seen.Add(uid)) return false;
			// An update stack needs 36 bytes from its UID, which is the 35-byte stack plus at
			// least one trailing byte. A cut-off batch therefore fails.
			if (!snapshot && item0 + 36 > message.Length) return false;
			entries.Add(new Entry(uid, item, (uint)count, bag, position));
			// With the loop's o++, this moves past the position field, 17 bytes after the item id.
			o += 16;
		}
		// A key id in the first 8 bytes would have its UID before the scan start, so the message
		// is rejected rather than miscounted.
		for (int o = first; o < first + 8 && o + 4 <= message.Length; o++)
			if (IsKey(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(o, 4))))
				return false;
		return true;
	}

	readonly record struct Entry(ulong Uid, int Item, uint Count, byte Bag, uint Position);
	internal sealed record SavedStack(ulong Uid, int Item, uint Count, byte Bag, uint Position);

	/// <summary>
	/// Runs the reader through fixed scenarios and throws on the first wrong Value or return value.
	/// </summary>
	internal static void SelfTest()
	{
		var reader = new HiddenCubeKeyReader();
		if (reader.Value.HasValue) throw new Exception("Hidden keys must start unknown");
		var restored = new HiddenCubeKeyReader();
		restored.Import(new[] { new SavedStack(6, CharacterBound, 19, 1, 49), new SavedStack(7, 530116001, 3, 1, 50) });
		if (restored.Value != 19 || restored.Export() is not { Length: 1 })
			throw new Exception("Saved key stacks did not restore the balance");
		restored.ApplyUpdates(UpdateMessage(StackBytes(6, CharacterBound, 18, 1, 49)));
		if (restored.Value != 18) throw new Exception("A restored balance did not follow a key update");
		reader.ApplyUpdates(UpdateMessage(StackBytes(271579375199746, CharacterBound, 11, 1, 55)));
		// The reader is still unconfirmed, so an update can't produce a total.
		if (reader.Value.HasValue) throw new Exception("A single stack update invented a complete key balance");

		byte[] realSnapshot = Convert.FromHexString("02E62F0000F7000023C59A250B00000000000000013700000000000000000000000000");
		if (!reader.ApplySnapshot(SnapshotMessage(
				realSnapshot,
				StackBytes(2, Unbound, 3, 1, 56),
				StackBytes(3, AccountBound, 5, 1, 57),
				StackBytes(4, Unbound, 999, 15, 1))) || reader.Value != 19)
			throw new Exception("Hidden key snapshot aggregation or bag isolation failed");

		byte[] realUpdate = UpdateMessage(StackBytes(271579375199746, CharacterBound, 10, 1, 55), StackBytes(5, Unbound, 2, 1, 56));
		if (!reader.ApplyUpdates(realUpdate) || reader.Value != 17)
			throw new Exception("Key batch replacement failed");
		reader.ApplyUpdates(realUpdate);
		if (reader.Value != 17) throw new Exception("Duplicate key update multiplied the old stack");
		reader.ApplyUpdates(UpdateMessage(StackBytes(2, Unbound, 0, 1, 56)));
		if (reader.Value != 17) throw new Exception("Removed old UID deleted its replacement stack");
		// Of the 17, AccountBound 5 is removed and UID 5 becomes a non-key item through the
		// fallback search. That leaves 17 − 5 − 2 = 10.
		reader.ApplyUpdates(UpdateMessage(StackBytes(3, AccountBound, 0, 1, 57), StackBytes(5, 530116001, 1, 1, 56)));
		if (reader.Value != 10) throw new Exception("Key removal/non-key replacement failed");
		reader.ApplyUpdates(UpdateMessage(StackBytes(271579375199746, CharacterBound, 10, 1, 60))); // same stack re-reported after movement
		if (reader.Value != 10) throw new Exception("Key movement duplicated a UID");
		reader.ApplyUpdates(UpdateMessage(StackBytes(271579375199746, CharacterBound, 0, 1, 60))); // zero/missing removes known last key
		if (reader.Value != 0) throw new Exception("Verified last-key removal did not produce zero");
		var beforeUnreadable = reader.Value;
		// Dropping the last 8 bytes makes the batch unreadable, but it holds no key id.
		reader.ApplyUpdates(UpdateMessage(StackBytes(11, 530116001, 1, 1, 70))[..^8]);
		if (reader.Value != beforeUnreadable)
			throw new Exception("An unreadable batch without keys wiped the key balance");
		if (reader.ApplyUpdates(realUpdate[..^8]) || reader.Value.HasValue)
			throw new Exception("Truncated batch exposed a partial/stale key total");
		if (!reader.ApplySnapshot(SnapshotMessage(
				StackBytes(7, 530116001, 1, 1, 4),
				StackBytes(6, CharacterBound, 19, 4, 3))) || reader.Value != 0)
			throw new Exception("A complete login list without keys in the bag was not zero");
		if (!reader.ApplyUpdates(UpdateMessage(StackBytes(6, CharacterBound, 19, 1, 9))) || reader.Value != 19)
			throw new Exception("Keys taken out of the warehouse after login were not counted");
		if (reader.ApplySnapshot(SnapshotMessage(realSnapshot, realSnapshot)) || reader.Value.HasValue)
			throw new Exception("Duplicate snapshot UID was accepted");
		// 4294967295 + 1 overflows uint, so Value must be null.
		reader.ApplySnapshot(SnapshotMessage(
				StackBytes(8, Unbound, uint.MaxValue, 1, 1),
				StackBytes(9, AccountBound, 1, 1, 2)));
		if (reader.Value.HasValue)
			throw new Exception("Key overflow wrapped to a plausible total");
		// Surrounds the two key stacks with a cut-off non-key stack, a whole one and three filler
		// bytes. 20 + 6 = 26 must still be found.
		var missingTail = StackBytes(20, 530116001, 1, 1, 3)[..30];
		var nextItem = StackBytes(21, 530116002, 1, 1, 3);
		byte[] afterTail = new byte[3 + missingTail.Length + nextItem.Length];
		int tailStart = 0;
		missingTail.CopyTo(afterTail, tailStart); tailStart += missingTail.Length;
		nextItem.CopyTo(afterTail, tailStart); tailStart += nextItem.Length;
		afterTail[tailStart] = afterTail[tailStart + 1] = afterTail[tailStart + 2] = 9;
		if (!reader.ApplySnapshot(SnapshotMessage(
				StackBytes(22, CharacterBound, 20, 1, 5), afterTail, StackBytes(23, 600900001, 6, 1, 6))) ||
			reader.Value != 26)
			throw new Exception("Key stacks between unreadable entries were not counted");
	}

	/// <summary>
	/// Builds a 35-byte stack: UID at 0, item at 8, count at 12, bag at 20, position at 21, and the
	/// last 10 bytes zero.
	/// </summary>
	internal static byte[] StackBytes(ulong uid, int item, uint count, byte bag, uint position)
	{
		var entry = new byte[35];
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(entry, uid);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(8), item);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(12), count);
		entry[20] = bag;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(21), position);
		return entry;
	}

	/// <summary>
	/// The count byte serves as a one-byte varint, and the 0 after it is the byte that TryEntries
	/// skips.
	/// </summary>
	internal static byte[] SnapshotMessage(params byte[][] entries) => new byte[] { 17, 86, 16, 2, (byte)entries.Length, 0 }
		.Concat(entries.SelectMany(x => x)).ToArray();

	/// <summary>
	/// Wraps each stack with 2 bytes before and 3 after. The first UID then lands at offset 5, and
	/// a single stack gives exactly the 43-byte minimum.
	/// </summary>
	internal static byte[] UpdateMessage(params byte[][] entries)
	{
		var message = new List<byte> { 27, 86, (byte)entries.Length };
		foreach (var entry in entries)
		{
			message.AddRange(new byte[] { 1, 0 });
			message.AddRange(entry);
			message.AddRange(new byte[] { 56, 0, 0 });
		}
		return message.ToArray();
	}
}
