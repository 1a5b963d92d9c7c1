using System.Collections.ObjectModel;

namespace MyStop.Helpers
{
    /// <summary>
    /// A list of items under one key, for grouped lists.
    /// </summary>
    public class Grouping<K, T> : ObservableCollection<T>
    {
        public K Key { get; }

        public Grouping(K key, IEnumerable<T> items) : base(items)
        {
            Key = key;
        }
    }
}
