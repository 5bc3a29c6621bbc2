/*
 * Orders items so that each one comes after everything it depends on, using depth-first search
 * with cycle detection.
 */
using System;
using System.Collections.Generic;

namespace CharmInstallationManagerLib.Helpers
{
    public static class TopologicalSorter
    {

        public static IList<T> Sort<T>(IEnumerable<T> source, Func<T, IEnumerable<T>> getDependencies)
        {
            var sorted = new List<T>();
            // The value is true while an item's dependencies are being visited and false once the
            // item is placed in sorted. Items are matched with T's default equality.
            var visited = new Dictionary<T, bool>();

            foreach (var item in source)
            {
                Visit(item, getDependencies, sorted, visited);
            }

            return sorted;
        }

        /// <summary>
        /// Example: A depends on B, and B depends on C. Visit(A) marks A, recurses through B to C,
        /// then adds C, B and A in that order. Dependencies absent from source are still added, and
        /// each item is added only once. Meeting an item still marked true means a chain leads back
        /// to it, e.g. A to B to A, and this throws ArgumentException.
        /// </summary>
        public static void Visit<T>(T item, Func<T, IEnumerable<T>> getDependencies, List<T> sorted, Dictionary<T, bool> visited)
        {
            bool inProcess;
            var alreadyVisited = visited.TryGetValue(item, out inProcess);

            if (alreadyVisited)
            {
                if (inProcess)
                {
                    throw new ArgumentException("Cyclic dependency found.");
                }
            }
            else
            {
                visited[item] = true;

                var dependencies = getDependencies(item);
                // A null dependency list counts as none.
                if (dependencies != null)
                {
                    foreach (var dependency in dependencies)
                    {
                        Visit(dependency, getDependencies, sorted, visited);
                    }
                }

                visited[item] = false;
                sorted.Add(item);
            }
        }


    }
}
