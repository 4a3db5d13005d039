namespace Dalrazo.Box.Exceptions;

/// <summary>
/// Thrown when a part of a path that must be a directory is not one.
/// </summary>
public class InvalidDirectoryException(string message, Exception? innerException)
    : Exception(message, innerException);
