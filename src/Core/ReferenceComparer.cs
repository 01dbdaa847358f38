using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SteadyFrame.Core
{
    /// <summary>
    /// Compares by reference, whatever the type's own equality says.
    /// </summary>
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        /// <summary>
        /// Stateless, so one shared instance per type serves every collection.
        /// </summary>
        internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

        public bool Equals(T x, T y) => ReferenceEquals(x, y);

        /// <summary>
        /// The identity hash ignores any GetHashCode override, so it stays consistent with the
        /// reference Equals above.
        /// </summary>
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
