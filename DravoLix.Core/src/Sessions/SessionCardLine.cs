/*
 * Immutable value record pairing a line kind with text and optional detail.
 */
namespace DravoLix.Core.Sessions;

public sealed record SessionCardLine(SessionCardLineKind Kind, string Text, string? Detail);
