/*
 * Defines an immutable record that pairs a numeric Id with a DpsTarget.
 */
using System.Text.Json;

namespace AionDropTracker.Services;


internal sealed record DpsBossRef(long Id, DpsTarget Target);
