/*
 * Record pairing an instrument preset's id and name with its OpenPitches list.
 */
namespace CyroLix.Engine;

public sealed record InstrumentPreset(string Id, string Name, IReadOnlyList<int> OpenPitches);
