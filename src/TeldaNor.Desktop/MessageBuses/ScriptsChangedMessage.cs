namespace TeldaNor.Desktop.MessageBuses;

/// <summary>
/// App-wide notice with no payload; receivers cannot tell which script changed.
/// </summary>
public record ScriptsChangedMessage();
