using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixnotor.Core.Models;

/// <summary>Capability checks for condition, action and exclusion kinds.</summary>
public static class RuleKindSupport
{
	/// <summary>Whether a condition of this kind accepts several values; size, age and duplicate conditions take a single one.</summary>
	public static bool SupportsMultipleValues(this RuleConditionKind kind) =>
		!(kind is RuleConditionKind.LargerThanMB
			or RuleConditionKind.SmallerThanMB
			or RuleConditionKind.ModifiedWithinDays
			or RuleConditionKind.ModifiedBeforeDays
			or RuleConditionKind.CreatedWithinDays
			or RuleConditionKind.CreatedBeforeDays
			or RuleConditionKind.IsDuplicateFile);

	/// <summary>Whether a condition of this kind needs a value at all.</summary>
	public static bool RequiresValue(this RuleConditionKind kind) => kind != RuleConditionKind.IsDuplicateFile;

	/// <summary>Whether the action needs the project's write protection; copying, compressing and tagging don't.</summary>
	public static bool RequiresProjectWriteProtection(this RuleActionKind kind) =>
		!(kind is RuleActionKind.CopyToFolder or RuleActionKind.CompressToArchive || kind.IsTagAction());

	/// <summary>Whether the action runs a script.</summary>
	public static bool IsScriptAction(this RuleActionKind kind) =>
		kind is RuleActionKind.RunShellScript or RuleActionKind.RunAppleScript or RuleActionKind.RunJavaScriptAutomation;

	/// <summary>Whether the action runs a script or a shortcut.</summary>
	public static bool IsAutomationAction(this RuleActionKind kind) =>
		kind.IsScriptAction() || kind == RuleActionKind.RunShortcut;

	/// <summary>Whether the action changes a file's tags.</summary>
	public static bool IsTagAction(this RuleActionKind kind) =>
		kind is RuleActionKind.AssignFinderTag or RuleActionKind.AssignLocalTag;

	/// <summary>Whether an exclusion of this kind accepts several values; a folder path takes a single one.</summary>
	public static bool SupportsMultipleValues(this ExclusionKind kind) => kind != ExclusionKind.FolderPath;

	/// <summary>Whether the action is risky to run unattended in the background: deleting, trashing, scripts and shortcuts.</summary>
	public static bool IsHighRiskForBackgroundExecution(this RuleActionKind kind) =>
		kind is RuleActionKind.DeletePermanently or RuleActionKind.MoveToTrash || kind.IsAutomationAction();

	/// <summary>Whether a condition of this kind can be evaluated on Windows.</summary>
	public static bool IsSupportedOnWindows(this RuleConditionKind kind) => kind != RuleConditionKind.FinderTag;

	/// <summary>Whether an action of this kind can run on Windows.</summary>
	public static bool IsSupportedOnWindows(this RuleActionKind kind) =>
		!(kind is RuleActionKind.AssignFinderTag
			or RuleActionKind.RunAppleScript
			or RuleActionKind.RunJavaScriptAutomation
			or RuleActionKind.RunShortcut);
}

/// <summary>The stable persisted-format identifier of an enum member.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class RawValueAttribute : Attribute
{
	/// <summary>Creates the attribute.</summary>
	/// <param name="value">The member's persisted identifier.</param>
	public RawValueAttribute(string value)
	{
		Value = value;
	}

	/// <summary>The member's persisted identifier.</summary>
	public string Value { get; }
}

/// <summary>Serializes an enum as the string from each member's <see cref="RawValueAttribute"/>.</summary>
/// <typeparam name="T">The enum type; every member must carry exactly one <see cref="RawValueAttribute"/>.</typeparam>
public sealed class RawValueEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
	/// <summary>
	/// Built once per closed converter type, on first use. Single throws if a member has no
	/// RawValueAttribute or has more than one, so the failure shows up as a
	/// TypeInitializationException when the converter is first used.
	/// </summary>
	private static readonly Dictionary<T, string> ToRaw = Enum.GetValues<T>().ToDictionary(
		value => value,
		value => typeof(T).GetField(value.ToString())!
			.GetCustomAttributes(typeof(RawValueAttribute), false)
			.Cast<RawValueAttribute>()
			.Single()
			.Value);

	/// <summary>
	/// This is the reverse map, so raw identifiers must be unique across members: a repeated string
	/// makes ToDictionary throw during type initialization. Lookups use the default comparer and
	/// are case-sensitive, so "Foo" and "foo" are different identifiers.
	/// </summary>
	private static readonly Dictionary<string, T> FromRaw = ToRaw.ToDictionary(pair => pair.Value, pair => pair.Key);

	/// <summary>The persisted identifier of <paramref name="value"/>.</summary>
	public static string Raw(T value) => ToRaw[value];

	/// <summary>Looks up the member whose persisted identifier is <paramref name="raw"/>.</summary>
	public static bool TryParse(string raw, out T value) => FromRaw.TryGetValue(raw, out value);

	/// <inheritdoc />
	public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// GetString returns null only for a JSON null token; for a number or any other non-string
		// token it throws instead of reaching this check.
		var raw = reader.GetString() ?? throw new JsonException($"{typeof(T).Name}: null raw value");
		// An unrecognized identifier fails the whole deserialization rather than falling back to a
		// default member. Renaming a raw value therefore makes previously saved files unreadable.
		if (!TryParse(raw, out var value))
		{
			throw new JsonException($"{typeof(T).Name}: unknown raw value \"{raw}\"");
		}
		return value;
	}

	/// <inheritdoc />
	public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
	{
		// An undefined numeric value, such as an out-of-range integer cast to T, has no entry here
		// and throws KeyNotFoundException.
		writer.WriteStringValue(ToRaw[value]);
	}
}

/// <summary>One condition of a rule: what to compare, against which value, and whether the result is negated.</summary>
public sealed record RuleCondition
{
	/// <summary>The condition's identity.</summary>
	[JsonRequired]
	[JsonPropertyName("id")]
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>What the condition checks.</summary>
	[JsonRequired]
	[JsonPropertyName("kind")]
	public RuleConditionKind Kind { get; init; }

	/// <summary>The value the condition compares against.</summary>
	[JsonRequired]
	[JsonPropertyName("value")]
	public string Value { get; init; } = "";

	/// <summary>Whether the condition's result is inverted.</summary>
	[JsonRequired]
	[JsonPropertyName("isNegated")]
	public bool IsNegated { get; init; }
}

/// <summary>A group of conditions combined by its own match mode; the group counts as one part of the rule.</summary>
public sealed record RuleConditionGroup
{
	/// <summary>The group's identity.</summary>
	[JsonPropertyName("id")]
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>How the group's conditions combine.</summary>
	[JsonPropertyName("matchMode")]
	public RuleMatchMode MatchMode { get; init; }

	/// <summary>The group's conditions.</summary>
	[JsonPropertyName("conditions")]
	public IReadOnlyList<RuleCondition> Conditions { get; init; } = [];
}

/// <summary>One further action a rule runs after its main action.</summary>
public sealed record RuleActionStep
{
	/// <summary>The step's identity.</summary>
	[JsonPropertyName("id")]
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>What the step does.</summary>
	[JsonPropertyName("kind")]
	public RuleActionKind Kind { get; init; }

	/// <summary>The step's target folder, template, tag or script.</summary>
	[JsonPropertyName("value")]
	public string Value { get; init; } = "";
}

/// <summary>Files a rule (or every rule) leaves alone.</summary>
public sealed record ExclusionRule
{
	/// <summary>The exclusion's identity.</summary>
	[JsonPropertyName("id")]
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>Whether the exclusion applies.</summary>
	[JsonPropertyName("isEnabled")]
	public bool IsEnabled { get; init; } = true;

	/// <summary>What the exclusion compares.</summary>
	[JsonPropertyName("kind")]
	public ExclusionKind Kind { get; init; }

	/// <summary>The value the exclusion compares against.</summary>
	[JsonPropertyName("value")]
	public string Value { get; init; } = "";
}
