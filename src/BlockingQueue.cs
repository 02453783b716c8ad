using System.Collections.Concurrent;
using System.Threading;

namespace SOLVEREN
{
  /// <summary>
  /// Bounded queue between the producer listing the files and the consumer backing them up.
  /// </summary>
  internal class BlockingQueue<T>
  {
    private readonly BlockingCollection<T> items;

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="capacity">Items the queue holds before Enqueue blocks.</param>
    public BlockingQueue(int capacity)
    {
      items = new BlockingCollection<T>(capacity);
    }

    /// <summary>
    /// Add the item; blocks while the queue is full.
    /// </summary>
    public void Enqueue(T item)
    {
      items.Add(item);
    }

    /// <summary>
    /// The producer is done: no more items come. An Enqueue still waiting or coming later throws.
    /// </summary>
    public void CompleteAdding()
    {
      items.CompleteAdding();
    }

    /// <summary>
    /// Take the next item, waiting until there is one.
    /// </summary>
    /// <returns>false once the producer is done and the queue is empty.</returns>
    public bool TryDequeue(out T item)
    {
      return items.TryTake(out item, Timeout.Infinite);
    }
  }
}
