namespace VelraTro.Aggregate
{
    /// <summary>
    /// The weight filter class.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class WeightFilter<T>
    {
        /// <summary>
        /// Elects the specified in weight sources.
        /// </summary>
        /// <param name="inWeightSources">The in weight sources.</param>
        /// <returns>
        /// Return.
        /// </returns>
        internal WeightSource Elect(IEnumerable<WeightSource> inWeightSources)
        {
            // Picks a position in 1..sum of weights. With weights 3 and 1, positions 1–3 pick the
            // first source and 4 picks the second.
            Random random = new Random();
            int weightSum = inWeightSources.Sum(source => source.Weight);
            // A sum of zero yields 1, which matches no source, so null is returned; a negative sum
            // makes Next throw.
            int rangeNum = random.Next(1, weightSum + 1);
            return FindByPosition(inWeightSources, rangeNum);
        }

        /// <summary>
        /// Finds the by position.
        /// </summary>
        /// <param name="sources">The sources.</param>
        /// <param name="position">The position.</param>
        /// <returns>
        /// Return.
        /// </returns>
        private WeightSource FindByPosition(IEnumerable<WeightSource> sources, int position)
        {
            int current = 0;
            foreach (var source in sources)
            {
                var target = source.Weight + current;
                // Each source owns the slice (current, current + weight], so a zero weight is
                // never chosen.
                if (position > current && position <= target)
                {
                    return source;
                }
                current += source.Weight;
            }
            return null;
        }

        internal class WeightSource
        {
            public T Source { get; set; }

            public int Weight { get; set; }
        }
    }
}
