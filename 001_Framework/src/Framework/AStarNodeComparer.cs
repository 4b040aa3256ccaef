/*
 * Reverses the F comparison so the max-first open heap pops the lowest F.
 */
namespace Framework
{
    internal class AStarNodeComparer : System.Collections.Generic.IComparer<AStarNode>
    {
        public int Compare(AStarNode x, AStarNode y)
        {
            return y.F.CompareTo(x.F);
        }
    }
}
