namespace ImageClasses
{
	// used by heap sorting
	public interface IHeapSortable
	{
		/// <summary>
		/// HeapPos has a setter so the heap can record where the item sits; SortVal is the float
		/// key it orders by.
		/// </summary>
		int HeapPos { get; set; }
		float SortVal { get; set; }
	}
}
