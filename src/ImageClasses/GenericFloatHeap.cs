using System;
using System.Collections.Generic;

//<summary>
//Template class for a heap, implemented through an array.
//This class has relations to the data things it stores, in the form
//of the type boundaries. The practical implication of this is that all
//information about, available for using the methods on the heap, *must* be
//contained in the objects that are being stored.
//</summary>

namespace ImageClasses
{
	/// <summary>
	/// Slots are 1-based: heap[0] is never used, the children of k sit at 2k and 2k+1, and its
	/// parent at k/2. Each stored element's HeapPos must equal its slot, and swap keeps that true.
	/// </summary>
	public class GenericFloatHeap<T> where T:IHeapSortable
	{
		//current size.
		int nn;
		private const int DEFAULT_SIZE = 100;

		//Size of heap.
		public int Count {
			get { return nn; }
		}

		public float CurrentMinVal {
			get {
				if (nn>0) {
					return heap[1].SortVal;
				} else {
					// An empty heap reports -1, so check Count whenever -1 can be a real sort
					// value.
					return -1;
				}
			}
		}

		//Sets current heap size to zero. Rest is cleaning up.
		public void Clear()
		{
			for (int ctr=0; ctr<nn; ctr++) {
				heap[ctr + 1] = default(T);
			}
			nn = 0;
		}

		//Inserts element into heap. O(log n).
		public void insert(T h)
		{
			// Grows when index nn+1 would not fit. With the defaults, length 101 fills at nn =
			// 100, giving length 202 and heapSize 201.
			if (nn+1>=heap.Length) {
				int extraSize = heapSize;
				int newLength = heap.Length + extraSize;
				T[] tmp = new T[newLength + 1];
				for (int ctr=0; ctr<heap.Length; ctr++) {
					tmp[ctr] = heap[ctr];
				}
				heap = tmp;
				heapSize = newLength;
			}

			nn++;
			heap[nn] = h;
			// HeapPos is set before swim so that every later swap overwrites it with the final
			// slot.
			heap[nn].HeapPos = nn;
			swim(nn);
		}

		//Returns whether element is in the heap.
		public bool contains(T h)
		{
			if (h.HeapPos < 1 || h.HeapPos > nn) {
				return false;
			}
			// The range check alone is not enough, since a stale HeapPos can point at a slot now
			// holding another element.
			return heap[h.HeapPos].Equals(h);
		}

		//Decreases the sortVal for element h. Afterwards, the element will be relatively
		//close to the root of the heap.
		//O(log n).
		public bool decreaseSortVal(T h)
		{
			if (h.HeapPos < 1 || h.HeapPos > nn) {
				return false;
			}
			// The caller must already have lowered SortVal on the element, because only upward
			// movement follows.
			swim(h.HeapPos);
			return true;
		}

		public bool increaseSortVal(T h)
		{
			if (h.HeapPos < 1 || h.HeapPos > nn) {
				return false;
			}
			sink(h.HeapPos);
			return true;
		}

		public List<T> getElements()
		{
			var res = new List<T>(nn);
			for (int ii = 1; ii <= nn; ii++) {
				res.Add(heap[ii]);
			}
			return res;
		}

		//<summary>
		//Returns the T elements in heap array order, but without sortvals.
		//</summary>
		public T[] getElementArray()
		{
			T[] res = new T[nn];
			Array.Copy(heap, 1, res, 0, nn);
			return res;
		}

		//Changes the sortVal of the element, so we insert at correct index if
		//we don't know if it's increased or decreased.
		//O(log n)
		public bool changeSortVal(T h)
		{
			if (h.HeapPos < 1 || h.HeapPos > nn) {
				return false;
			}
			// Only one of swim and sink actually moves the element, since it can be out of order
			// in one direction only.
			swim(h.HeapPos);
			sink(h.HeapPos);
			return true;
		}

		//Delete specified element from heap. This means the element need not lie
		//at the root of the heap, unlike when the method getSmallest() is used
		//to delete. O(log n).
		public bool delete(T h)
		{
			if (h.HeapPos < 1 || h.HeapPos > nn) {
				return false;
			}

			int index = h.HeapPos;

			swap(index, nn);
			heap[nn] = default(T);
			nn--;
			// The element moved into index may be larger than its children or smaller than its
			// parent, so both directions are tried. When index was the last slot, it now lies past
			// nn and nothing moves.
			sink(index);
			if (index <= nn)
				swim(index);
			// Setting -1 makes later contains, delete and change calls reject h.
			h.HeapPos = -1;
			return true;
		}

		//Deletes the most prioritized element from the heap, i.e. the smallest
		//element and returns it. O(log n).
		public T getSmallest()
		{
			if (nn <= 0) {
				return default(T);
			}
			T element = heap[1];
			swap(1, nn);
			heap[nn] = default(T);
			nn--;
			sink(1);
			element.HeapPos = -1;
			return element;
		}

		//Performs upward movement of element h. O(log n).
		private void swim(int k)
		{
			while (k > 1 && heap[k / 2].SortVal > heap[k].SortVal) {
				swap(k, k / 2);
				k = k / 2;
			}
		}

		//Downward movement of element h. O(log n)
		private void sink(int k)
		{
			int j;
			while (2 * k <= nn) {
				j = 2 * k;
				if (j < nn && heap[j].SortVal > heap[j + 1].SortVal) {
					j++;
				}
				// Equal values stop the descent, so ties are not swapped.
				if (heap[k].SortVal <= heap[j].SortVal) {
					break;
				}
				swap(k, j);
				k = j;
			}
		}

		//Swaps two elements in the heap. O(1).
		private void swap(int index1, int index2)
		{
			T temp = heap[index1];

			heap[index1] = heap[index2];
			heap[index2] = temp;
		
			//Keep track of where this element is in heap
			heap[index1].HeapPos = index1;
			heap[index2].HeapPos = index2;
		}

		//<summary>
		//Cleans up the heap by continously taking out the smallest remaining member of this
		//heap, and putting it into a new, until it has the set number of members.
		//</summary>
		public GenericFloatHeap<T> cleanToBestMembers(int newCount)
		{
			// Drains this heap: up to newCount smallest elements move out and the rest stay here.
			// A newCount of zero or less returns an empty heap and leaves this one untouched.
			var newHeap = new GenericFloatHeap<T>();
			while (Count > 0 && newHeap.Count < newCount) {
				newHeap.insert(this.getSmallest());
			}
			return newHeap;
		}

		//Array for holding heap values.
		private T[] heap = new T[DEFAULT_SIZE + 1];

		//Size of the heap queue. Can expand to make room for more insertions if needed.
		public int heapSize = DEFAULT_SIZE;

	}
}
