/*
 * Payload-free message record; only its type carries meaning to receivers.
 */
namespace TeldaNor.Desktop.MessageBuses;

public sealed record AppStateImportedMessage();
