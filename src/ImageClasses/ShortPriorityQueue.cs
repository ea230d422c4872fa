namespace ImageClasses;

using System;

/*
    A fixed Capcity Priority queue implementation to be used as a replacement for
    PolygonPriorityQueue when the Capacity is known in advance and we can preallocate
    the entire queue. This avoids all the array bounds checks that List<> does there.

    This priority queue is a maximum capacity so we do not resize.
*/
public class ShortPriorityQueue<T> where T : IComparable<T>
{
	// how many items we can store in our priority queue
	private int capacity;
	// how many items are currently stored
	private int count;
	// our array, that will hold the items. We won't resize it
	private T[] data;

	// specifies the capacity of the array at creation
	public ShortPriorityQueue(int capacity)
	{
		this.capacity = capacity;
		// allocate the entire array at creation
		this.data = new T[capacity];
	}

	/// <summary>
	/// This reads the array directly and is bounded by capacity, not count. Slots at or past
	/// Count() hold stale items or default(T).
	/// </summary>
	public T this[int i]
	{
		get { return data[i]; }
		set { data[i] = value; }
	}

	// returns the number of items in the list
	public int Count()
	{
		return this.count;
	}

	// returns the item with highest priority
	public T Peek()
	{
		// Check Count() first: unlike PeekLast, this does not throw on an empty queue.
		return data[0];
	}

	public T PeekLast()
	{
		// The error message says "remove", but this only reads the lowest-priority item.
		if (count == 0)
		{
			throw new InvalidOperationException("Cannot remove item, queue is empty.");
		}

		return data[count - 1];
	}

	public void Clear()
	{
		// Only the count is reset. Old references stay in the array until Add overwrites them.
		this.count = 0;
	}

	// adds an item at its place in the order, the highest priority (greatest by CompareTo) stays at data[0]
	//   |D|B|A| if we add C, it becomes |D|C|B|A|
	//   items of equal priority keep the order in which they were added
	public void Add(T item)
	{
		if (count == capacity)
		{
			throw new InvalidOperationException("Cannot add item, queue is full.");
		}

		// shift all items of lower priority over one to the right
		int i = this.count;
		while (i > 0 && data[i - 1].CompareTo(item) < 0)
		{
			data[i] = data[i - 1];
			i--;
		}
		data[i] = item;
		count++;
	}

	public T Remove()
	{
		if (count == 0)
		{
			throw new InvalidOperationException("Cannot remove item, queue is empty.");
		}

		// remove the item from the list
		var ret = data[0];
		// Decrement first so the loop copies data[i + 1] only up to the old last item.
		count--;

		// shift all items in the array over one to the left
		//   |A|B|C|D| if we remove A, it becomes |B|C|D~|
		//   Since there is tail-padding on this.data
		//   there is no need to set data[count] = default(T);
		for (int i = 0; i < this.count; i++)
		{
			data[i] = data[i + 1];
		}

		return ret;
	}
}
