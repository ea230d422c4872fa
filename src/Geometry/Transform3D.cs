namespace Geometry
{
    /// <summary>
    /// 3x3 transformation matrix, the identity until set.
    /// </summary>
    public class Transform3D
    {
        public readonly double[,] m = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

        public void set(int row, int col, double v)
        {
            m[row, col] = v;
        }
    }
}
