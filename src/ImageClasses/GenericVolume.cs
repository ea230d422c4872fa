/*
 * Holds a 3D grid of any element type as an array of z slices, each a flat row-major block of ydim
 * * xdim elements, plus a voxel spacing per axis. Every constructor allocates that layout filled
 * with default(T). The indexers, Clear and the bounds and neighbor helpers all derive positions
 * from xdim, ydim and zdim, so those fields must not change once data is allocated. toMM, toVox
 * and extentMM convert between voxel indices and physical units by multiplying or dividing by the
 * spacing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;

using Geometry;
using Interfaces;

namespace ImageClasses
{
    public class GenericVolume<T>
    {  
        /// <summary>
        /// Slice z holds voxel (x, y) at index y * xdim + x; with xdim 4, voxel x=1, y=2 sits at
        /// index 9.
        /// </summary>
        public T[][] data;
        public int xdim;
        public int ydim;
        public int zdim;
        /// <summary>
        /// The three-argument constructor leaves the spacings at 0, so toMM maps every voxel to the
        /// origin until they are assigned.
        /// </summary>
        public double xdist;
        public double ydist;
        public double zdist;

        public GenericVolume( int xdim, int ydim, int zdim ) 
        {
            this.xdim = xdim; this.ydim = ydim; this.zdim = zdim;
            this.data = new T[ this.zdim ][];
            for ( int ii = 0; ii < this.zdim; ii++ )
                this.data[ ii ] = new T[ this.ydim * this.xdim ];
        }

        public GenericVolume( int xdim, int ydim, int zdim, double xdist, double ydist, double zdist ) 
        {
            this.xdim = xdim; this.ydim = ydim; this.zdim = zdim;
            this.xdist = xdist; this.ydist = ydist; this.zdist = zdist;
            this.data = new T[ this.zdim ][];
            for ( int ii = 0; ii < this.zdim; ii++ )
                this.data[ ii ] = new T[ this.ydim * this.xdim ];
        }
        
        /// <summary>
        /// Takes only the dimensions and spacing from the source; no voxel values are copied.
        /// </summary>
        public GenericVolume( IImageVolume im )
        {
            this.xdim = im.NrOfVoxelsX; this.ydim = im.NrOfVoxelsY; this.zdim = im.NrOfVoxelsZ;
            this.xdist = im.VoxelSizeX; this.ydist = im.VoxelSizeY; this.zdist = im.VoxelSizeZ;
            this.data = new T[ this.zdim ][];
            for ( int ii = 0; ii < this.zdim; ii++ )
                this.data[ ii ] = new T[ this.ydim * this.xdim ];
        }

        public GenericVolume( ImageRWfloat im )
        {
            this.xdim = im.NrOfVoxelsX; this.ydim = im.NrOfVoxelsY; this.zdim = im.NrOfVoxelsZ;
            this.xdist = im.VoxelSizeX; this.ydist = im.VoxelSizeY; this.zdist = im.VoxelSizeZ;
            this.data = new T[ this.zdim ][];
            for ( int ii = 0; ii < this.zdim; ii++ )
                this.data[ ii ] = new T[ this.ydim * this.xdim ];
        }
        
        /// <summary>
        /// There is no per-axis bounds check, so an x of xdim or more falls into the next row of
        /// the same slice; with xdim 4, (x=4, y=0) reads (x=0, y=1).
        /// </summary>
        public T this[ IntPoint3D p ]
        {
            get { return this.data[p.z][p.y * this.xdim + p.x]; }
            set { this.data[p.z][p.y * this.xdim + p.x] = value; }
        }

        /// <summary>
        /// Arguments come in z, y, x order, the reverse of isInside and toMM.
        /// </summary>
        public T this[ int z, int y, int x ]
        {
            get { return this.data[z][y * this.xdim + x]; }
            set { this.data[z][y * this.xdim + x] = value; }
        }

        public void Clear()
        {
            // Each iteration clears its own slice array, so the parallel tasks never write the
            // same memory.
            Parallel.For( 0, this.zdim, (z) => 
            {
                Array.Clear( this.data[ z ], 0, this.xdim * this.ydim );
            } );
        }

        public DoublePoint3D getRes() { return new DoublePoint3D(this.xdist, this.ydist, this.zdist); }

        public DoublePoint3D toMM( int x, int y, int z ) { return new DoublePoint3D( x * this.xdist, y * this.ydist, z * this.zdist ); }
        public DoublePoint3D toMM( IntPoint3D p ) { return new DoublePoint3D( p.x * this.xdist, p.y * this.ydist, p.z * this.zdist ); }
        
        public DoublePoint3D toMM( DoublePoint3D p ) { return new DoublePoint3D( p.x * this.xdist, p.y * this.ydist, p.z * this.zdist ); }
        /// <summary>
        /// Inverse of toMM: divides each physical coordinate by its spacing, so a zero spacing
        /// gives an infinite or NaN quotient.
        /// </summary>
        public IntPoint3D toVox( DoublePoint3D p ) { return new IntPoint3D( p.x / this.xdist, p.y / this.ydist, p.z / this.zdist ); }

        /// <summary>
        /// Full physical size, e.g. 512 voxels at spacing 0.5 gives 256 along that axis.
        /// </summary>
        public DoublePoint3D extentMM() { return new DoublePoint3D( this.xdim * this.xdist, this.ydim * this.ydist, this.zdim * this.zdist ); }

        public bool isInside( IntPoint3D p )
        {
            if ( (p.x < 0 ) || ( p.x >= this.xdim ) || ( p.y < 0 ) || ( p.y >= this.ydim ) || ( p.z < 0 ) || ( p.z >= this.zdim ) )
                return false;
            return true;
        }
        public bool isInside( int x, int y, int z )
        {
            if ( (x < 0 ) || ( x >= this.xdim ) || ( y < 0 ) || ( y >= this.ydim ) || ( z < 0 ) || ( z >= this.zdim ) )
                return false;
            return true;
        }
        /// <summary>
        /// True only when p is at least one voxel from every face, so all 26 neighbors exist; with
        /// xdim 3 only x = 1 qualifies, and any dimension below 3 makes it always false.
        /// </summary>
        public bool isInside1( IntPoint3D p )
        {
            if ( ( p.x >= 1 ) && ( p.x < this.xdim - 1 ) && ( p.y >= 1 ) && ( p.y < this.ydim - 1 ) && 
                ( p.z >= 1) && ( p.z < this.zdim - 1 ) )
                return true;
            return false;
        }

        /// <summary>
        /// returnerar en lista med koordinater efter alla existerande grannar i kedjekodsordning
        /// </summary>
        public List<IntPoint3D> neighbors6( IntPoint3D p )
        {
            // Order is -x, -y, -z, +x, +y, +z, skipping steps that leave the grid, so a corner
            // voxel gives 3 entries and an interior one 6.
            List<IntPoint3D> l = new List<IntPoint3D>( );
            if ( p.x > 0 )
                l.Add( new IntPoint3D( p.x - 1, p.y, p.z ) );
            if ( p.y > 0 )
                l.Add( new IntPoint3D( p.x, p.y - 1, p.z ) );
            if ( p.z > 0 )
                l.Add( new IntPoint3D( p.x, p.y, p.z - 1 ) );
            if ( p.x < this.xdim - 1 )
                l.Add( new IntPoint3D( p.x + 1, p.y, p.z ) );
            if ( p.y < this.ydim - 1 )
                l.Add( new IntPoint3D( p.x, p.y + 1, p.z ) );
            if ( p.z < this.zdim - 1 )
                l.Add( new IntPoint3D( p.x, p.y, p.z + 1 ) );
            return l;
        }
        /// <summary>
        /// Scans the cube of radius r around p, clamped to the grid on each axis, with z outermost
        /// and x innermost, and leaves out p itself; an interior voxel yields 26 entries for r = 1
        /// and 124 for r = 2, while a corner voxel yields 7 for r = 1.
        /// </summary>
        public List< IntPoint3D > neighbors26( IntPoint3D p, int r = 1 )
        {
            List< IntPoint3D > l = new List<IntPoint3D>( );
            IntPoint3D n = p;
            for ( n.z = Math.Max( 0, p.z - r ); n.z <= Math.Min( this.zdim - 1, p.z + r ); n.z++ )
            {
                for ( n.y = Math.Max( 0, p.y - r ); n.y <= Math.Min( this.ydim - 1, p.y + r ); n.y++ )
                {
                    for ( n.x = Math.Max( 0, p.x - r ); n.x <= Math.Min( this.xdim - 1, p.x + r ); n.x++ )
                    {
                        if ( ( n.x != p.x ) || ( n.y != p.y ) || ( n.z != p.z ) )
                            l.Add( n );
                    }
                }
            }
            return l;
        }

        /// <summary>
        /// Same scan with a separate radius per axis; r = (1, 1, 0) stays in p's slice and yields 8
        /// neighbors for an interior voxel.
        /// </summary>
        public List< IntPoint3D > neighbors26( IntPoint3D p, IntPoint3D r )
        {
            List< IntPoint3D > l = new List<IntPoint3D>( );
            IntPoint3D n = p;
            for ( n.z = Math.Max( 0, p.z - r.z ); n.z <= Math.Min( this.zdim - 1, p.z + r.z ); n.z++ )
            {
                for ( n.y = Math.Max( 0, p.y - r.y ); n.y <= Math.Min( this.ydim - 1, p.y + r.y ); n.y++ )
                {
                    for ( n.x = Math.Max( 0, p.x - r.x ); n.x <= Math.Min( this.xdim - 1, p.x + r.x ); n.x++ )
                    {
                        if ( ( n.x != p.x ) || ( n.y != p.y ) || ( n.z != p.z ) )
                            l.Add( n );
                    }
                }
            }
            return l;
        }
    }
}
