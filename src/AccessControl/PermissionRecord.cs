/*
 * Generic allow, deny and break triple, read with flag-name arrays from a server response.
 */
namespace Dalrazo.Box.AccessControl;

public class PermissionRecord<TPermissions, TBreak>
{
    public TPermissions Allow { get; set; } = default!;
    public TPermissions Deny { get; set; } = default!;
    public TBreak Break { get; set; } = default!;
}
