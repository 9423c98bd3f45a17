/*
 * Generic RuleTile that reports its type argument T as the neighbor type, sealed against further
 * overrides.
 */
namespace UnityEngine
{
    public class RuleTile<T> : RuleTile
    {
        public sealed override System.Type m_NeighborType
        {
            get { return typeof(T); }
        }
    }
}
