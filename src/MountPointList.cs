using System.Collections;

namespace Dalrazo.Box;

/// <summary>
/// Mount points kept with the one of most segments first, so that the deepest mount is the first
/// candidate for a path; mounts of equal depth keep the order they were added in.
/// </summary>
internal class MountPointList : IEnumerable<IMountPoint>
{
    private readonly List<IMountPoint> _items = new();

    public void Add(IMountPoint mountPoint)
    {
        var index = _items.FindIndex(item => item.PathPattern.SegmentCount < mountPoint.PathPattern.SegmentCount);
        _items.Insert(index < 0 ? _items.Count : index, mountPoint);
    }

    public bool Remove(IMountPoint mountPoint) => _items.Remove(mountPoint);

    public IEnumerator<IMountPoint> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
