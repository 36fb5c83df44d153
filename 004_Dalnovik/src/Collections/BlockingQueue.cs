using System.Collections.Concurrent;

namespace Dalnovik.Collections
{
	/// <summary>
	/// A first-in first-out queue of bounded size, shared between threads: Enqueue waits while the
	/// queue is full, Dequeue waits while it is empty.
	/// </summary>
	public class BlockingQueue<T> : BlockingCollection<T>
	{
		public BlockingQueue(int capacity)
			: base(new ConcurrentQueue<T>(), capacity)
		{
		}

		public void Enqueue(T item)
		{
			Add(item);
		}

		public T Dequeue()
		{
			return Take();
		}
	}
}
