namespace Dalrazo.Box.Exceptions;

/// <summary>
/// Thrown when a file, directory, mount point or principal asked for does not exist.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }

    public NotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
