namespace Dalrazo.Box;

/// <summary>
/// Represents an object with a MIME type.
/// </summary>
public interface IObject
{
    /// <summary>Indicates whether this object is a collection (directory) or a content entity (file).</summary>
    bool IsDirectory { get; }

    /// <summary>Gets the MIME type of the object content.</summary>
    string MimeType { get; }
}
