/*
 * Brings an observable collection in line with a desired list by object identity, using removes,
 * moves and inserts so bound views keep their existing items. A first pass drops items that are
 * not wanted, and a second pass walks the desired order and moves each item into place.
 */
namespace DevInbox.Shell.ViewModels;

using System.Collections.ObjectModel;

static class CollectionMerge
{
    public static void MergeInto<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
    {
        var desiredSet = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);
        // Goes backwards so that RemoveAt does not shift indexes still to be visited.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!desiredSet.Contains(target[i]))
            {
                target.RemoveAt(i);
            }
        }

        var seen = new HashSet<T>(target, ReferenceEqualityComparer.Instance);
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            var item = desired[desiredIndex];
            if (desiredIndex < target.Count && ReferenceEquals(target[desiredIndex], item))
            {
                continue;
            }

            if (seen.Contains(item))
            {
                // Earlier positions are already final, so the search starts after desiredIndex.
                // For target [A, B] and desired [B, A], B is found at 1 and moved to 0.
                target.Move(IndexOf(target, item, desiredIndex + 1), desiredIndex);
            }
            else
            {
                target.Insert(desiredIndex, item);
                seen.Add(item);
            }
        }
    }

    private static int IndexOf<T>(ObservableCollection<T> list, T item, int start) where T : class
    {
        for (var i = start; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], item))
            {
                return i;
            }
        }

        throw new InvalidOperationException("Item not found.");
    }
}
