/*
 * Groups optional aether base, aether extra and Shugo key values.
 */
namespace AionDropTracker.Services;

public sealed class CharacterResources
{
    public uint? AetherBase { get; set; }
    public uint? AetherExtra { get; set; }
    public ResourceCount? ShugoKeys { get; set; }
}
