/*
 * Keeps HeapVoxel entries as a binary min-heap ordered by dist, in a growable array whose first nn
 * slots are live. insert and getSmallest sift with strict comparisons. insertEqual and
 * getSmallestEqual use non-strict ones, so an entry does not pass another of equal dist.
 * findEntryByCoordinate locates an entry so that update or updateToSmallerSortValue can lower its
 * key in place. insertLIFO and getNextLIFO use the same array as a plain stack.
 */
using System.Windows;

using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// Holds voxel coordinates plus values carried for callers; the heap orders entries only by
    /// dist and reads the coordinates only when searching.
    /// </summary>
    public struct HeapVoxel
    {
        public int x;
        public int y;
        public int z;
        public float dist;
        public float distance;
        public float pathSum;
        public float minVal;
        public byte byteLabel;
        public ushort val;
        public int prior;
        public int generation;

        public HeapVoxel( int xs, int ys, int zs )
        {
            this.x = xs;
            this.y = ys;
            this.z = zs;
            this.dist = this.distance = this.pathSum = this.minVal = 0.0f;
            this.byteLabel = 0;
            this.val = 0;
            this.prior = 0;
            this.generation = 0;
        }

        public HeapVoxel( IntPoint3D p )
        {
            this.x = p.x;
            this.y = p.y;
            this.z = p.z;
            this.dist = this.distance = this.pathSum = this.minVal = 0.0f;
            this.byteLabel = 0;
            this.val = 0;
            this.prior = 0;
            this.generation = 0;
        }
    }

    public class Heap
    {
        public int heapSize;
        /// <summary>
        /// Growth step fixed to the initial capacity, so a heap created with 100 slots grows to
        /// 200, then 300.
        /// </summary>
        public int increment;
        public HeapVoxel[] heap;
        /// <summary>
        /// Number of live entries; slots from nn upward hold stale data that is never cleared.
        /// </summary>
        public int nn;
        /// <summary>
        /// Returned by the removal methods when the heap is empty; it is never assigned, so it has
        /// default field values, and callers should test nn before removing.
        /// </summary>
        private HeapVoxel nonDefEntry;

        public Heap( int heapSize )
        {
            this.heapSize = heapSize;
            this.increment = heapSize;
            this.heap = new HeapVoxel[ heapSize ];
            this.nn = 0;
        }
        public HeapVoxel this[int i] 
        {
            get { return this.heap[i]; }
            set { this.heap[i] = value; }
        }

        public static IntPoint3D IntPointFrom( HeapVoxel h )
        {
            return new IntPoint3D() { x = h.x, y = h.y, z = h.z };
        }
        public static HeapVoxel HeapVoxelFrom( IntPoint3D p )
        {
            return new HeapVoxel() { x = p.x, y = p.y, z = p.z };
        }
        public static HeapVoxel HeapVoxelFrom( int x, int y, int z)
        {
            return new HeapVoxel() { x = x, y = y, z = z };
        }

        public bool insert( HeapVoxel h )
        {
            // When full, copies into an array larger by increment; indices are unchanged, so heap
            // order survives the copy.
            if ( this.nn >= this.heap.Length )
            {
                int newheapsize = this.heap.Length + this.increment;
                HeapVoxel[] aa = new HeapVoxel[ newheapsize ];
                for ( int ii = 0; ii < this.heap.Length; ii++ )
                    aa[ ii ] = this.heap[ ii ];
                this.heap = aa;
                this.heapSize = newheapsize;
            }
            this.heap[ this.nn ] = h;
            // upHeap writes slot nn itself while moving larger parents down; nn is raised
            // afterwards because upHeap does not read it.
            this.upHeap( h, this.nn );
            this.nn++;
            return true;
        }

        public bool insertEqual( HeapVoxel h )
        {
            if ( this.nn >= this.heap.Length )
            {
                int newheapsize = this.heap.Length + this.increment;
                HeapVoxel[] aa = new HeapVoxel[ newheapsize ];
                for ( int ii = 0; ii < this.heap.Length; ii++ )
                    aa[ ii ] = this.heap[ ii ];
                this.heap = aa;
                this.heapSize = newheapsize;
            }
            this.heap[ this.nn ] = h;
            this.upHeapEqual( h, this.nn );
            this.nn++;
            return true;
        }

        public void reset()
        {
            // Empties the heap in constant time; the array and its capacity are kept.
            this.nn = 0;
        }

        public HeapVoxel getSmallest()
        {
            if ( this.nn <= 0 )
                return nonDefEntry;
            HeapVoxel p = this.heap[0];
            this.nn--;
            // The last live entry is sifted down from the root; nn has already been lowered, so
            // its old slot lies outside the range downHeap inspects.
            this.downHeap( this.heap[this.nn], 0 );
            return p;
        }

        public HeapVoxel getSmallestEqual()
        {
            if ( this.nn <= 0 )
                return nonDefEntry;
            HeapVoxel p = this.heap[0];
            this.nn--;
            this.downHeapEqual( this.heap[this.nn], 0 );
            return p;
        }

        /// <summary>
        /// Only sifts up, so h.dist must be no larger than the dist of the entry it replaces at i,
        /// or heap order breaks.
        /// </summary>
        public void updateToSmallerSortValue( HeapVoxel h, int i )
        {
            this.heap[i] = h;
            this.upHeap( h, i );
        }

        public int findEntryByCoordinate( HeapVoxel h )
        {
            // Linear scan of the live entries from slot 0, O(nn); returns the first match or -1.
            int ii = 0;
            while ( ( ii < this.nn ) && ( ( this.heap[ ii ].x != h.x ) || ( this.heap[ ii ].y != h.y ) || ( this.heap[ ii ].z != h.z ) ) )
                ii++;
            if ( ii >= this.nn )
                return -1;
            return ii;
        }
        public int findEntryByCoordinateFromTop( HeapVoxel h )
        {
            // Scans backwards from the last live slot, returning the highest-indexed match or -1.
            int ii = this.nn - 1;
            while ((ii >= 0) && ((this.heap[ii].x != h.x) || (this.heap[ii].y != h.y) || (this.heap[ii].z != h.z)))
                ii--;
            if ( ii < 0 )
                return -1;
            return ii;
        }

        public void update( HeapVoxel hh, int ii)
        {
            // Ignores any hh whose dist is not strictly smaller, so this can only lower a key.
            if ( hh.dist < this.heap[ ii ].dist )
            {
                this.heap[ ii ] = hh;
                this.upHeap( hh, ii );
            }
        }

        /// <summary>
        /// Sift-up that moves a hole: each parent at (n - 1) / 2 that is not smaller than h moves
        /// down into slot n, and h lands where a smaller parent or the root stops it; for n = 5 the
        /// parent is slot 2. Equal parents move down, so a new entry rises above existing ties.
        /// </summary>
        private void upHeap( HeapVoxel h, int n )
        {
            if ( n == 0 )
                this.heap[ n ] = h;
            else if ( this.heap[ (n - 1) / 2 ].dist < h.dist )
                this.heap[ n ] = h;
            else
            {
                this.heap[ n ] = this.heap[ (n - 1) / 2 ];
                this.upHeap( h, (n - 1) / 2 );
            }
        }

        /// <summary>
        /// Stops at a parent with equal dist, so a new entry stays below entries with the same key.
        /// </summary>
        private void upHeapEqual( HeapVoxel h, int n )
        {
            if ( n == 0 )
                this.heap[ n ] = h;
            else if ( this.heap[ ( n - 1 ) / 2 ].dist <= h.dist )
                this.heap[ n ] = h;
            else
            {
                this.heap[ n ] = this.heap[ ( n - 1 ) / 2 ];
                this.upHeapEqual( h, ( n - 1 ) / 2 );
            }
        }

        /// <summary>
        /// The children of n are 2n + 1 and 2n + 2; the right child is chosen when the left is not
        /// smaller, and a child moves up only if it is strictly smaller than h.
        /// </summary>
        private void downHeap( HeapVoxel h, int n )
        {
            if ( 2 * n + 1 >= this.nn )
                this.heap[ n ] = h;
            else
            {
                int s = 2 * n + 1;
                if ( ( 2 * n + 2 < this.nn ) && ( this.heap[ 2 * n + 1 ].dist >= this.heap[ 2 * n + 2 ].dist ) )
                    s = 2 * n + 2;                
                if ( this.heap[ s ].dist < h.dist )
                {
                    this.heap[ n ] = this.heap[ s ];
                    this.downHeap( h, s );
                }
                else
                    this.heap[ n ] = h;
            }
        }

        /// <summary>
        /// Picks the left child on ties and moves up any child whose dist is at most h.dist, so h
        /// sinks below entries with the same dist.
        /// </summary>
        private void downHeapEqual( HeapVoxel h, int n )
        {
            if ( 2 * n + 1 >= this.nn )
                this.heap[ n ] = h;
            else
            {
                int s = 2 * n + 1;
                if ( ( 2 * n + 2 < this.nn ) && ( this.heap[ 2 * n + 1 ].dist > this.heap[ 2 * n + 2 ].dist ) )
                    s = 2 * n + 2;
                if ( this.heap[ s ].dist > h.dist )
                    this.heap[ n ] = h;
                else
                {
                    this.heap[ n ] = this.heap[ s ];
                    this.downHeapEqual( h, s );
                }
            }
        }

        /// <summary>
        /// Appends without sifting; mixing this with insert or getSmallest on one instance breaks
        /// the heap order those methods rely on.
        /// </summary>
        public bool insertLIFO( HeapVoxel h )
        {
            if ( this.nn >= this.heap.Length )
            {
                int newheapsize = this.heap.Length + this.increment;
                HeapVoxel[] aa = new HeapVoxel[ newheapsize ];
                for ( int ii = 0; ii < this.heap.Length; ii++ )
                    aa[ ii ] = this.heap[ ii ];
                this.heap = aa;
                this.heapSize = newheapsize;
            }
            this.heap[ this.nn ] = h;
            this.nn++;
            return true;
        }

        /// <summary>
        /// Removes and returns the most recently appended live entry.
        /// </summary>
        public HeapVoxel getNextLIFO()
        {
            if ( this.nn <= 0 )
                return nonDefEntry;
            HeapVoxel p = this.heap[ this.nn - 1 ];
            this.nn--;
            return p;
        }

    }
}
