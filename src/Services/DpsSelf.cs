/*
 * Defines one immutable positional record whose equality compares all five values.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;
using SharpPcap;
using SharpPcap.LibPcap;

namespace AionDropTracker.Services;

/// <summary>
/// Cp and CpAt are nullable, so either may be absent.
/// </summary>
internal sealed record DpsSelf(
    long Id,
    string Name,
    string Server,
    long? Cp,
    long? CpAt);
