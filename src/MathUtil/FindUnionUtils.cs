namespace MathUtil
{
    /// <summary>
    /// Union-find over labels: unions[label] is the parent label, or -1 where label is a root.
    /// </summary>
    public static class FindUnionUtils
    {
        public static int find(int[] unions, int n)
        {
            int root = n;
            while (unions[root] >= 0)
                root = unions[root];
            while (n != root)   // path compression
            {
                int next = unions[n];
                unions[n] = root;
                n = next;
            }
            return root;
        }

        // merges two different roots; the smaller label stays the root
        public static int unionSets(int[] unions, int root1, int root2)
        {
            int root = System.Math.Min(root1, root2);
            unions[System.Math.Max(root1, root2)] = root;
            return root;
        }
    }
}
