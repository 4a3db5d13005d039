/*
 * Holds one page of items with its offset, limit and totals.
 */
namespace Dalrazo.Box
{
    public record Page<T>(T[] Items, int Offset, int Limit, bool HasMore, int TotalItems);
}
