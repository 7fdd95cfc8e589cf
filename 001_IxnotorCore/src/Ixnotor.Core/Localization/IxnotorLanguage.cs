/*
 * Language choices, written to JSON by member name, so renaming a member stops earlier saved
 * values from being read.
 */
using System.Text.Json.Serialization;

namespace Ixnotor.Core.Localization;

[JsonConverter(typeof(JsonStringEnumConverter<IxnotorLanguage>))]
public enum IxnotorLanguage
{
    System,
    English,
    SimplifiedChinese,
    Japanese,
    Korean,
    French,
    German,
    Italian,
    Spanish
}
