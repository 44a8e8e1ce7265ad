/*
 * Adds nothing to SemiObservableCollection and behaves the same under another type name.
 */
using App.Core;

namespace ObriRa.Collections
{
    public class SemiObservableCollectionWithThumbnail<T> : SemiObservableCollection<T>
    {
    }
}
