/*
 * Defines the permission bits that the access control services allow, deny and check. Every member
 * other than None is a distinct power of two, so a set of permissions is their bitwise OR; for
 * example, Upload | List = 33. The EnumMember values supply string names to serializers that read
 * that attribute.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Permissions that can be allowed or denied on a resource.
/// </summary>
[Flags]
public enum PermissionFlags
{
    /// <summary>No permission.</summary>
    None = 0,

    [EnumMember(Value = "upload")]
    Upload = 1,

    [EnumMember(Value = "download")]
    Download = 2,

    [EnumMember(Value = "delete")]
    Delete = 4,

    [EnumMember(Value = "copy")]
    Copy = 8,

    [EnumMember(Value = "move")]
    Move = 16,

    [EnumMember(Value = "list")]
    List = 32,

    [EnumMember(Value = "rename")]
    Rename = 64,

    [EnumMember(Value = "traverse")]
    Traverse = 128,

    [EnumMember(Value = "readMetadata")]
    ReadMetadata = 256,

    [EnumMember(Value = "createDirectory")]
    CreateDirectory = 512,

    /// <summary>
    /// Each direct- member is its base member shifted left ten bits: Download 2 becomes
    /// DirectDownload 2048, and ReadMetadata 256 becomes DirectReadMetadata 262144.
    /// </summary>
    [EnumMember(Value = "direct-upload")]
    DirectUpload = 1024,

    [EnumMember(Value = "direct-download")]
    DirectDownload = 2048,

    [EnumMember(Value = "direct-delete")]
    DirectDelete = 4096,

    [EnumMember(Value = "direct-copy")]
    DirectCopy = 8192,

    [EnumMember(Value = "direct-move")]
    DirectMove = 16384,

    [EnumMember(Value = "direct-list")]
    DirectList = 32768,

    [EnumMember(Value = "direct-rename")]
    DirectRename = 65536,

    [EnumMember(Value = "direct-readMetadata")]
    DirectReadMetadata = 262144,

    [EnumMember(Value = "direct-createDirectory")]
    DirectCreateDirectory = 524288
}
