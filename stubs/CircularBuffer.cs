// Replacement for Pure.Daq.Utils.CircularBuffer<T>: a ring of fixed capacity where the newest
// values overwrite the oldest.
namespace Pure.Daq.Utils
{
	public class CircularBuffer<T>
	{
		readonly T[] buffer;
		int head;

		public int Count { get; private set; }

		public CircularBuffer(uint capacity)
		{
			buffer = new T[capacity];
		}

		public void Enqueue(T[] values)
		{
			lock (buffer)
			{
				foreach (var v in values)
				{
					buffer[head] = v;
					head = (head + 1) % buffer.Length;
					if (Count < buffer.Length)
						Count++;
				}
			}
		}
	}
}
