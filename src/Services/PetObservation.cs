/*
 * Carries one pet event, a soul pickup or a full snapshot when Snapshot is set, with ordering and
 * identity.
 */
using System;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services
{
    internal sealed record PetObservation(
        long Sequence,
        long Epoch,
        string Character,
        uint OwnId,
        int Server,
        DateTime ObservedAt,
        int SoulItem,
        int Count,
        PacketDecoder.PetKnowledgeValue[]? Snapshot);
}
