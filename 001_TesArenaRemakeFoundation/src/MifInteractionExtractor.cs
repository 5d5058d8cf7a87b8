/*
 * Walks the LEVL chunks of a MIF byte image and decodes the fixed-width records of each level's
 * LOCK, TARG and TRIG tags into one MifInteractionMetadata entry per level. The first LEVL is
 * expected at the word read at offset 4 plus 6. Each tag has a six-byte header: four ASCII name
 * bytes, then a size read at +4. Any other tag is skipped by that size, and the walk ends at the
 * first chunk that is not LEVL.
 */
using System.Text;

namespace TesArenaRemake.Foundation;

public static class MifInteractionExtractor {
    public static IReadOnlyList<MifInteractionMetadata> Extract(ReadOnlySpan<byte> bytes) {
        var numLevels = Endian.U16(bytes, 4);
        var interactions = new List<MifInteractionMetadata>();
        var levelBase = numLevels + 6;
        var levelIndex = 0;

        while (levelBase < bytes.Length) {
            // Checking for six bytes of room before ReadTag keeps Slice inside the span on a short
            // tail.
            if (levelBase + 6 > bytes.Length || ReadTag(bytes, levelBase) != "LEVL") {
                break;
            }

            var levelSize = Endian.U16(bytes, levelBase + 4);
            var cursor = levelBase + 6;
            var limit = cursor + levelSize;
            var locks = new List<MifLockRecordMetadata>();
            var targets = new List<MifTargetRecordMetadata>();
            var triggers = new List<MifTriggerRecordMetadata>();

            while (cursor < limit) {
                if (cursor + 6 > bytes.Length) {
                    break;
                }

                var tag = ReadTag(bytes, cursor);
                var payloadSize = Endian.U16(bytes, cursor + 4);
                var payloadOffset = cursor + 6;

                if (tag == "LOCK") {
                    // Only whole three-byte records are read: a payload of 8 gives records at
                    // offsets 0 and 3, and the last two bytes are dropped.
                    for (var offset = 0; offset + 2 < payloadSize; offset += 3) {
                        locks.Add(new MifLockRecordMetadata(
                            bytes[payloadOffset + offset],
                            bytes[payloadOffset + offset + 1],
                            bytes[payloadOffset + offset + 2]));
                    }
                } else if (tag == "TARG") {
                    for (var offset = 0; offset + 1 < payloadSize; offset += 2) {
                        targets.Add(new MifTargetRecordMetadata(
                            bytes[payloadOffset + offset],
                            bytes[payloadOffset + offset + 1]));
                    }
                } else if (tag == "TRIG") {
                    for (var offset = 0; offset + 3 < payloadSize; offset += 4) {
                        // The last two trigger bytes are reinterpreted as signed, so 0xFF becomes
                        // -1.
                        triggers.Add(new MifTriggerRecordMetadata(
                            bytes[payloadOffset + offset],
                            bytes[payloadOffset + offset + 1],
                            unchecked((sbyte)bytes[payloadOffset + offset + 2]),
                            unchecked((sbyte)bytes[payloadOffset + offset + 3])));
                    }
                }

                cursor += payloadSize + 6;
            }

            // Each LEVL chunk yields one entry, even when it has no interaction tags.
            interactions.Add(new MifInteractionMetadata(levelIndex, locks, triggers) { Targets = targets });
            // The next level starts where the tag walk stopped, which is past limit when the last
            // tag overran the level's size.
            levelBase += cursor - levelBase;
            levelIndex += 1;
        }

        return interactions;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset) {
        return Encoding.ASCII.GetString(bytes.Slice(offset, 4));
    }
}
