using System.Text.Json.Serialization;

namespace Ixnotor.Platform.Session;

/// <summary>The scheduled background-scan interval.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScheduledScan>))]
public enum ScheduledScan {
  /// <summary>No background scans.</summary>
  Off,

  /// <summary>Every thirty minutes while the app is open.</summary>
  ThirtyMinutes,

  /// <summary>Every hour while the app is open.</summary>
  Hourly,
}
