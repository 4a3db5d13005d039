/*
 * Holds one principal's allow and deny flags on a path, plus whether inheritance is broken.
 */
namespace Dalrazo.Box.AccessControl;

public class PermissionEntry
{
    public string Path { get; set; } = null!;
    public string PrincipalId { get; set; } = null!;
    public PermissionFlags Allow { get; set; }
    public PermissionFlags Deny { get; set; }
    public bool Break { get; set; }
    
};
