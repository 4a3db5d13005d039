namespace Dalrazo.Box.Exceptions;

/// <summary>
/// Thrown when an object or principal to be created already exists.
/// </summary>
public class ConflictException(string message) : Exception(message);
