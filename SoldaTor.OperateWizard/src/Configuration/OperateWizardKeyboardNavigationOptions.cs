/*
 * Holds the keyboard-navigation settings read from JSON and turns raw values into a checked copy.
 * The converter parses the JSON value, deserializes it with the caller's serializer options and
 * then calls GetValidated. As a result, anything read through it is either a normalized copy or a
 * fresh default instance with ValidationWarning set. Validation is all-or-nothing: one bad key
 * pool, a main-task key that is also a group key, or an out-of-range timeout or hint value
 * discards every setting, including PositionMappingEnabledByDefault.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.Configuration;

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardKeyboardNavigationOptions
{
    /// <summary>
    /// Inclusive bounds for SequenceTimeoutMilliseconds checked in GetValidated, so 1000 and 60000
    /// both pass.
    /// </summary>
    public const int MinimumTimeoutMilliseconds = 1000;
    public const int MaximumTimeoutMilliseconds = 60000;

    [JsonPropertyName("positionMappingEnabledByDefault")]
    public bool PositionMappingEnabledByDefault { get; set; }

    [JsonPropertyName("sequenceTimeoutMilliseconds")]
    public int SequenceTimeoutMilliseconds { get; set; } = 5000;

    [JsonPropertyName("mainTaskKeys")]
    public List<string> MainTaskKeys { get; set; } = new("1234567890".Select(key => key.ToString()));

    [JsonPropertyName("groupKeys")]
    public List<string> GroupKeys { get; set; } = new("QWERTASDFGZXCVB".Select(key => key.ToString()));

    [JsonPropertyName("commandKeys")]
    public List<string> CommandKeys { get; set; } = new("1234567890QWERT".Select(key => key.ToString()));

    [JsonPropertyName("hintFontSizeDip")]
    public double HintFontSizeDip { get; set; } = 10;

    [JsonPropertyName("hintPaddingDip")]
    public double HintPaddingDip { get; set; } = 1;

    [JsonPropertyName("inactiveHintOpacity")]
    public double InactiveHintOpacity { get; set; } = 0.55;

    [JsonIgnore]
    public string? ValidationWarning { get; internal set; }

    /// <summary>
    /// Returns a new instance rather than changing this one. Example: MainTaskKeys [" 1", "a"]
    /// normalizes to ["1", "A"] and passes, but if GroupKeys also held "a", the intersection would
    /// be non-empty and the whole result would fall back to defaults.
    /// </summary>
    public OperateWizardKeyboardNavigationOptions GetValidated()
    {
        // The || chain short-circuits, so the normalized lists are only read after all three
        // TryNormalize calls have succeeded.
        if (!TryNormalize(MainTaskKeys, out var normalizedMainTaskKeys) ||
            !TryNormalize(GroupKeys, out var normalizedGroupKeys) ||
            !TryNormalize(CommandKeys, out var normalizedCommandKeys) ||
            normalizedMainTaskKeys.Intersect(normalizedGroupKeys, StringComparer.Ordinal).Any() ||
            SequenceTimeoutMilliseconds is < MinimumTimeoutMilliseconds or > MaximumTimeoutMilliseconds ||
            !IsFinite(HintFontSizeDip) || HintFontSizeDip is < 8 or > 20 ||
            !IsFinite(HintPaddingDip) || HintPaddingDip is < 0 or > 4 ||
            !IsFinite(InactiveHintOpacity) || InactiveHintOpacity is <= 0 or > 1)
        {
            return new OperateWizardKeyboardNavigationOptions
            {
                ValidationWarning = "keyboardNavigation 的键池、超时或角标参数无效，已回退默认位置键配置。"
            };
        }

        return new OperateWizardKeyboardNavigationOptions
        {
            PositionMappingEnabledByDefault = PositionMappingEnabledByDefault,
            SequenceTimeoutMilliseconds = SequenceTimeoutMilliseconds,
            MainTaskKeys = normalizedMainTaskKeys,
            GroupKeys = normalizedGroupKeys,
            CommandKeys = normalizedCommandKeys,
            HintFontSizeDip = HintFontSizeDip,
            HintPaddingDip = HintPaddingDip,
            InactiveHintOpacity = InactiveHintOpacity,
            ValidationWarning = ValidationWarning
        };
    }

    /// <summary>
    /// NaN fails every relational pattern, so the range checks alone would let NaN through; this
    /// check rejects it first.
    /// </summary>
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static bool TryNormalize(IEnumerable<string>? source, out List<string> keys)
    {
        // A null list becomes empty and fails the count check. Null entries become empty strings
        // and fail the length check. Each key is trimmed and uppercased invariantly, so " q "
        // becomes "Q".
        keys = (source ?? []).Select(key => (key ?? string.Empty).Trim().ToUpperInvariant()).ToList();
        // The pool must be non-empty and have no duplicates after normalization, so "q" and "Q"
        // together fail. Each key must be exactly one ASCII letter or digit.
        return keys.Count > 0 &&
               keys.Distinct(StringComparer.Ordinal).Count() == keys.Count &&
               keys.All(key => key.Length == 1 && key[0] is >= 'A' and <= 'Z' or >= '0' and <= '9');
    }
}

public sealed class OperateWizardKeyboardNavigationOptionsConverter : JsonConverter<OperateWizardKeyboardNavigationOptions>
{
    public override OperateWizardKeyboardNavigationOptions Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader moves past it even when the inner
        // deserialize throws. The catch below keeps a malformed section from failing the
        // surrounding deserialization.
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            var rawText = document.RootElement.GetRawText();
            // A JSON null deserializes to null here and is replaced by defaults before validation.
            var parsed = JsonSerializer.Deserialize<OperateWizardKeyboardNavigationOptions>(rawText, options)
                         ?? new OperateWizardKeyboardNavigationOptions();
            return parsed.GetValidated();
        }
        catch (JsonException)
        {
            // Values of the wrong JSON type, such as a string where a list is expected, end up
            // here and produce default settings with a warning.
            return new OperateWizardKeyboardNavigationOptions
            {
                ValidationWarning = "keyboardNavigation 的配置类型无效，已回退默认位置键配置。"
            };
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        OperateWizardKeyboardNavigationOptions value,
        JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, options);
}
