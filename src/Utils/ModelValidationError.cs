/*
 * Holds one validation failure: the property name and its message, both required at creation and
 * read-only after.
 */
namespace MelraRio.Utils;

public sealed class ModelValidationError
{
    public required string PropertyName { get; init; }
    public required string Message { get; init; }
}
