/*
 * Accumulates weighted values into fixed-width bins from histMinHU to histMaxHU, with the running
 * total weight kept in sumW. Bin ii is centered on histMinHU + ii * histBinSize, the position the
 * plotting and export methods report. The smoothing, normalizing and cumulating methods each
 * return a new HuHist with the same bin layout and a recomputed sumW, leaving the source
 * unchanged. getMean and getStd work in bin-index units, not value units.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.IO;

using Geometry;
using Interfaces;
using ImageClasses;

namespace ImageClasses
{
    public class HuHist
    {
        public double histMinHU;
        public double histMaxHU;
        public double histBinSize;
        public int nBins;
        public double[] hist;
        public double sumW;

        public HuHist( double histMinHU, double histMaxHU, double histBinSize )
        {
            this.histMinHU = histMinHU; this.histMaxHU = histMaxHU; this.histBinSize = histBinSize;
            // The bin count is rounded, e.g. -1000 to 3000 with width 10 gives 400 bins.
            this.nBins = (int) Math.Round( ( histMaxHU - histMinHU ) / histBinSize  );
            this.hist = new double[ this.nBins ];
        }

        public void insert( double valHU, double w = 1.0 )
        {
            // Picks the nearest bin, and Math.Round sends halves to even: with min -1000 and width
            // 10, -995 gives 0.5 and goes to bin 0, while -985 gives 1.5 and goes to bin 2. This
            // overload clamps out-of-range values into the end bins.
            int ii = (int) Math.Round( ( valHU - this.histMinHU ) / this.histBinSize );
            if ( ii < 0 )
                ii = 0;
            else if ( ii >= this.hist.Length )
                ii = this.hist.Length - 1;
            this.hist[ ii ] += w;
            this.sumW += w;
        }

        public void insert( IImageVolume16bitSlices im, IntPoint3D p, double w = 1.0 )
        {
            // Reads the voxel at p and converts it with ImageVolumeUtilities.toHUVal before
            // binning; values outside the bins are dropped and add nothing to sumW.
            double valHU = ImageVolumeUtilities.toHUVal( im, im[ p.z, p.y, p.x ] );
            int ii = (int) Math.Round( ( valHU - this.histMinHU ) / this.histBinSize );
            if ( ( ii < 0 ) || ( ii >= this.hist.Length ) )
                return;
            this.hist[ ii ] += w;
            this.sumW += w;
        }

        public void insert( IImageVolume16bitSlices im, int rawVal, double w = 1.0 )
        {
            double valHU = ImageVolumeUtilities.toHUVal( im, rawVal );
            int ii = (int)Math.Round( ( valHU - this.histMinHU ) / this.histBinSize );
            if ( ( ii < 0 ) || ( ii >= this.hist.Length ) )
                return;
            this.hist[ ii ] += w;
            this.sumW += w;
        }
        
        public List< DoublePoint2D > getHistForPlotting( bool normalized = true )
        {
            List< DoublePoint2D > lp = new List<DoublePoint2D>();
            double max = this.hist.Max();
            // A normalized plot of an all-zero histogram has no scale, so null is returned; an
            // unnormalized plot is always built.
            if ( ( max != 0.0 ) | !normalized )
            {
                for ( int ii = 0; ii < this.nBins; ii++ )
                    lp.Add( new DoublePoint2D( ii * this.histBinSize + this.histMinHU, this.hist[ ii ] / ( normalized ? max : 1.0 ) ) );
            }
            else
                return null;
            return lp;
        }

        /// <summary>
        /// Replaces any existing file with tab-separated text, one bin center and value per line;
        /// an all-zero histogram is written as raw values even when normalized is requested.
        /// </summary>
        public void saveToXls( string fileNameXls, bool normalized = true )
        {
            if ( File.Exists( fileNameXls ) )
                File.Delete( fileNameXls );
            StreamWriter sw = new StreamWriter( fileNameXls );
            double max = this.hist.Max();
            if ( ( max != 0.0 ) & normalized )
            {
                for ( int ii = 0; ii < this.nBins; ii++ )
                    sw.WriteLine( "{0}\t {1}", ii * this.histBinSize + this.histMinHU, this.hist[ii] / max );
            }
            else
            {
                for ( int ii = 0; ii < this.nBins; ii++ )
                    sw.WriteLine( "{0}\t {1}", ii * this.histBinSize + this.histMinHU, this.hist[ ii ] );
            }
            sw.Close();
        }

        /// <summary>
        /// Weighted mean of the bin index, e.g. all weight in bin 5 gives 5; with sumW 0 the result
        /// is NaN.
        /// </summary>
        public double getMean()
        {
            double val = 0.0;
            for ( int ii = 0; ii < this.nBins; ii++ )
                val += this.hist[ ii ] * ii;
            val /= this.sumW;
            return val;
        }

        public double getStd()
        {
            double mean = getMean();
            double val = 0.0;
            // Population variance about that mean, also in bin units, before the square root.
            for ( int ii = 0; ii < this.nBins; ii++ )
                val += this.hist[ ii ] * Math.Pow(ii - mean, 2.0);
            val /= this.sumW;
            val = Math.Sqrt( val );
            return val;
        }


        public void plotToPng( string fileNamePng )
        {
            this.getHistForPlotting();
        }

        public HuHist smoothBinomial( int smoothIter )
        {
            HuHist hh = new HuHist( this.histMinHU, this.histMaxHU, this.histBinSize );
            for ( int ii = 0; ii < this.nBins; ii++ )
                hh.hist[ ii ] = this.hist[ ii ];
            // Each iteration averages every bin forward with its next bin, then backward with its
            // previous one, which gives a 1/4, 1/2, 1/4 kernel inside; a spike of 4 in bin 2
            // becomes 1, 2, 1 in bins 1 to 3.
            for ( int ii = 0; ii < smoothIter; ii++ )
            {
                for ( int kk = 0; kk < this.nBins - 1; kk++ )
                    hh.hist[ kk ] = ( hh.hist[ kk ] + hh.hist[ kk + 1 ] ) / 2;
                for ( int kk = this.nBins - 1; kk > 0 ; kk-- )
                    hh.hist[ kk ] = ( hh.hist[ kk ] + hh.hist[ kk - 1 ] ) / 2;
            }
            hh.sumW = hh.hist.Sum();
            return hh;
        }

        public HuHist normalized()
        {
            HuHist hh = new HuHist( this.histMinHU, this.histMaxHU, this.histBinSize );
            double max = this.hist.Max();
            // Returns null when the largest bin is not positive; otherwise the largest bin becomes
            // 1.
            if ( max <= 0.0 )
                return null;
            for ( int ii = 0; ii < this.nBins; ii++ )
                hh.hist[ ii ] = this.hist[ ii ] / max;
            hh.sumW = hh.hist.Sum();
            return hh;
        }

        public HuHist smoothBox( int rBins )
        {
            HuHist hh = new HuHist( this.histMinHU, this.histMaxHU, this.histBinSize );

            // Prefix sums, so the sum of any bin range costs two lookups.
            double[ ] s = new double[ this.nBins ];
            s[ 0 ] = this.hist[ 0 ];
            for ( int ii = 1; ii < this.nBins; ii++ )
                s[ ii ] = this.hist[ ii ] + s[ ii - 1 ];
            int lBin, hBin;
            // The window ii - rBins to ii + rBins is clamped, and its sum s[hBin] - s[lBin] +
            // hist[lBin] is divided by the clamped width; with rBins 1, bin 0 becomes (hist[0] +
            // hist[1]) / 2. C# evaluates left to right, so hBin and lBin are set before hist[lBin]
            // and the divisor read them.
            for ( int ii = 0; ii < this.nBins; ii++ )
                hh.hist[ ii ] = ( s[ hBin = Math.Min( this.nBins - 1, ii + rBins ) ] - s[ lBin = Math.Max( 0, ii - rBins ) ] + this.hist[ lBin ] ) / ( hBin - lBin + 1 );
            
            hh.sumW = hh.hist.Sum();
            return hh;
        }

        public HuHist getCumulatedHist( int rBins )
        {
            HuHist hh = new HuHist( this.histMinHU, this.histMaxHU, this.histBinSize );
            hh.hist[ 0 ] = this.hist[ 0 ];
            for ( int ii = 1; ii < this.nBins; ii++ )
                hh.hist[ ii ] = this.hist[ ii ] + hh.hist[ ii - 1 ];
            // Dividing by the total makes the last bin 1 whenever any weight exists.
            double max = hh.hist[ this.nBins - 1 ]; // find val
            if ( max > 0.0 )
            {
                for ( int ii = 0; ii < this.nBins; ii++ )
                    hh.hist[ ii ] /= max;
            }
            // This sumW is the sum of the cumulative values, not the original total weight.
            hh.sumW = hh.hist.Sum();
            return hh;
        }

        public DoublePoint2D getPeak()
        {
            double val = double.MinValue;
            double xVal = 0;
            for ( int ii = 0; ii < this.nBins; ii++ )
            {
                // The strict comparison keeps the first bin on ties; the result pairs the bin
                // center with its height.
                if ( this.hist[ ii ] > val )
                {
                    val = this.hist[ ii ];
                    xVal = ii * this.histBinSize + this.histMinHU;
                }
            }
            return new DoublePoint2D( xVal, val );
        }

        public DoublePoint2D getSmoothedPeak( int rBins )
        {
            double[] s = new double[ this.nBins ];
            s[ 0 ] = this.hist[ 0 ];
            for ( int ii = 1; ii < this.nBins; ii++ )
                s[ ii ] = this.hist[ ii ] + s[ ii - 1 ];
            int lBin, hBin;
            double valMax = double.MinValue;
            double xValMax = 0;
            for ( int ii = 0; ii < this.nBins; ii++ )
            {
                // Same clamped box mean as smoothBox, computed on the fly so the highest smoothed
                // bin is found without building a new histogram.
                double val = ( s[ hBin = Math.Min( this.nBins - 1, ii + rBins ) ] - s[ lBin = Math.Max( 0, ii - rBins ) ] + this.hist[ lBin ] ) / ( hBin - lBin + 1 );
                if ( val > valMax )
                {
                    valMax = val;
                    xValMax = ii * this.histBinSize + this.histMinHU;
                }
            }
            return new DoublePoint2D( xValMax, valMax );
        }
    }
}
