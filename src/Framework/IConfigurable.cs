namespace Belvirex.Framework;

public interface IConfigurable
{
    object Configuration { get; set; }
}

/// <summary>
/// A configurable module names its configuration type here; the type needs a parameterless constructor.
/// </summary>
public interface IConfigurable<TConfiguration> : IConfigurable where TConfiguration : new();
