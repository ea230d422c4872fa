using Geometry;

namespace ImageClasses
{
	// used by heap sorting
	public interface IIntHeapSortable
	{
		/// <summary>
		/// Unlike IHeapSortable, the position is an IntPoint2D and the key an int.
		/// </summary>
		IntPoint2D HeapPos { get; set; }
		int SortVal { get; set; }
	}
}
