using System;
using System.Linq;
using System.Collections.Generic;
using Geometry;
using MathUtil;

//<summary>
//Template class for a heap, implemented through an array of stacks, one per sort value.
//This class has relations to the data things it stores, in the form
//of the type boundaries. The data type it stores (T) must implement the IIntHeapSortable
//interface. 
//</summary>

namespace ImageClasses
{
	public class GenericIntHeap<T> where T:IIntHeapSortable
	{
		//current size.
		int nn;
		//Array for holding heap values.
		Stack<T>[] heap;

		int maxSortVal = -1;
		int currentMinVal = int.MaxValue;

		public GenericIntHeap(int maxSortVal)
		{
			this.maxSortVal = maxSortVal;
			// Buckets are created lazily on first insert.
			heap = new Stack<T>[maxSortVal];
		}

		//Size of heap.
		public int Count {
			get { return nn; }
		}

		public int CurrentMinVal {
			get {
				if (nn>0) {
					return currentMinVal;
				} else {
					return -1;
				}
			}
		}

		//Sets current heap size to zero. Rest is cleaning up.
		public void Clear()
		{
			if (heap != null) {
				for (int i = 0; i < heap.Length; i++) {
					if (heap[i] != null) {
						heap[i].Clear();
					}
				}
			}
			nn = 0;
			currentMinVal = int.MaxValue;
		}

		//Inserts element into heap. O(1).
		public void insert(T h)
		{
			// Out-of-range sort values are clamped into the bucket range, so with maxSortVal 256 a
			// SortVal of 300 goes to bucket 255 and -5 goes to bucket 0.
			int sortVal = System.Math.Max(0, System.Math.Min(h.SortVal, maxSortVal-1));
			//add new member to 'heap of heaps'
			if (heap[sortVal] == null) {
				heap[sortVal] = new Stack<T>();
			}
			heap[sortVal].Push(h);

			//Keep track of where this element is in heap
			h.HeapPos = new Geometry.IntPoint2D(sortVal, heap[sortVal].Count-1);
			nn++; 
			if (sortVal < currentMinVal) {
				currentMinVal = sortVal;
			}
		}

		//Deletes the most prioritized element from the heap, i.e. the smallest
		//element and returns it.
		public T getSmallest()
		{
			if (nn <= 0) {
				return default(T);
			}
			if (currentMinVal<0 || currentMinVal>=heap.Length) {
				return default(T);
			}

			T element = heap[currentMinVal].Pop();
			nn--;
			if (heap[currentMinVal].Count == 0) {
				// Skip forward past empty buckets. When all are empty, currentMinVal stops at
				// heap.Length, which the range check above rejects.
				while (currentMinVal < heap.Length && 
				       (heap[currentMinVal] == null || heap[currentMinVal].Count == 0)) {
					currentMinVal++;
				}
			}
			
			// Marks the element as removed, so contains returns false for it.
			element.HeapPos = new IntPoint2D(-1, -1);
			return element;
		}


		//Returns whether element is in the heap.
		public bool contains(T h)
		{
			int sortVal = h.HeapPos.x;
			int stackPos = h.HeapPos.y;
			if (sortVal < 0 || heap == null || sortVal >= heap.Length || heap[sortVal] == null ||
			    stackPos < 0 || stackPos >= heap[sortVal].Count) {
				return false;
			}
			// Stack.ElementAt counts from the top, while HeapPos.y counts from the bottom. With
			// Count 3, stackPos 0 (the first pushed) maps to index 2.
			return heap[sortVal].ElementAt(heap[sortVal].Count - 1 - stackPos).Equals(h);
		}
	}
}
