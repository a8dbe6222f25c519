/*
 * Builds one lowercase hex SHA-256 string from a fixed sequence of pipe-separated text values:
 * three numbers, content hashes, public constants gathered by reflection, movement defaults,
 * abilities 1 to 6, and every rune kind's bonuses, plus two tag strings. A change to any value, or
 * to the order of the appends, gives a different hash.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Shared.Protocol;

/// <summary>
/// SHA-256 of every protocol/gameplay constant that a peer cannot insert into the login packet.
/// Tick rate, movement, ability costs/cooldowns/targeting modes and snapshot budget are therefore
/// part of the identity instead of tribal knowledge. This does not make the client authoritative;
/// it prevents accidental or deliberately altered local clients from appearing equivalent.
/// </summary>
public static class BuildIdentity
{
    /// <summary>
    /// Computed once, when the type is first used, and then reused.
    /// </summary>
    public static string GameplayHash { get; } = Compute();

    private static string Compute()
    {
        var material = new StringBuilder(4096);
        // Casts do not change the text, because every value is written in invariant form, so
        // (ushort)32 and 32 both append "32|".
        Append(material, (ushort)32);
        Append(material, 4);
        Append(material, 48);
        Append(material, TownDefinition.Default.CombinedContentHash);
        Append(material, DungeonGeometryDefinition.Default.ContentHash);
        Append(material, PvpArenaDefinition.CombinedContentHash);
        // AppendConstants sorts these types itself, so their order in this list does not affect
        // the hash.
        AppendConstants(material,
            typeof(ProtocolConstants),
            typeof(AbilityCatalog),
            typeof(PrimaryAbilityConfig),
            typeof(ShieldAbilityConfig),
            typeof(FireNovaAbilityConfig),
            typeof(InfernoVolleyAbilityConfig),
            typeof(FlameDashAbilityConfig),
            typeof(ArcaneBeamAbilityConfig),
            typeof(PvpBalanceConfig),
            typeof(RuneLevelOneConfig),
            typeof(RuneCrafting),
            typeof(RuneDropBalance),
            typeof(EclipseTempleContentCatalog),
            typeof(EclipseTempleBossConfig),
            typeof(ThresholdWardenConfig),
            typeof(MovementStatusConfig));
        var movement = MovementConfig.Default;
        Append(material, movement.MaxSpeed);
        Append(material, movement.Acceleration);
        Append(material, movement.Deceleration);
        Append(material, movement.CollisionRadius);
        // Each ability id from 1 to 6 adds five values in a fixed order.
        for (ushort abilityId = 1; abilityId <= 6; abilityId++)
        {
            AbilityCatalog.TryGet(abilityId, out var ability);
            Append(material, ability.Id);
            Append(material, ability.ManaCost);
            Append(material, ability.CooldownTicks);
            Append(material, (byte)ability.TargetMode);
            Append(material, ability.VisualId);
        }
        // Adding, removing or renumbering a RuneKind changes the hash, since every defined kind is
        // appended.
        foreach (RuneKind kind in Enum.GetValues<RuneKind>())
        {
            var rune = RuneDefinition.For(kind);
            Append(material, (byte)kind);
            Append(material, rune.AbilityId);
            Append(material, rune.StatBonus.NormalDamagePercent);
            Append(material, rune.StatBonus.DamageOverTimePercent);
            Append(material, rune.StatBonus.CriticalDamagePercent);
            Append(material, rune.StatBonus.CriticalHitChancePercent);
            Append(material, rune.StatBonus.TemporaryEffectDamagePercent);
            Append(material, rune.StatBonus.ComboDamagePercent);
        }
        // These literal tags change the hash on their own when edited, even if no constant
        // changes.
        Append(material, "eclipse-temple-v1");
        Append(material, "target-dallevex-complete-stone-catalog-v3");
        // The text is UTF-8 encoded before hashing, and the 32-byte digest becomes 64 lowercase
        // hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()))).ToLowerInvariant();
    }

    private static void AppendConstants(StringBuilder destination, params Type[] types)
    {
        // Ordinal sorting by name keeps the output independent of argument order and of the
        // current culture.
        foreach (Type type in types.OrderBy(value => value.FullName, StringComparer.Ordinal))
        {
            // IsLiteral without IsInitOnly selects const fields only, so static readonly values
            // are not included here.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(field => field.IsLiteral && !field.IsInitOnly)
                .OrderBy(field => field.Name, StringComparer.Ordinal))
            {
                Append(destination, type.FullName ?? type.Name);
                Append(destination, field.Name);
                Append(destination, field.GetRawConstantValue());
            }
        }
    }

    /// <summary>
    /// The "R" format round-trips floats and doubles so that distinct values give distinct text,
    /// and invariant culture avoids comma decimals. The '|' after each value keeps "1","23" apart
    /// from "12","3".
    /// </summary>
    private static void Append(StringBuilder destination, object? value)
        => destination.Append(value switch
        {
            null => "null",
            float number => number.ToString("R", CultureInfo.InvariantCulture),
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        }).Append('|');
}
