namespace EvreLor.Gameplay;

/// <summary>
/// One always-visible representation per character.  If particular artwork is
/// not ready, a named high-contrast top-down shape remains the complete visual.
/// </summary>
public enum CharacterVisualMode { TopDownShape = 0 }
