// Stand-in for Unity's Random (UnityEngine): a shared seeded generator.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// Never returns 1, unlike Unity, whose value range includes 1.
        /// </summary>
        public static float value => (float)_random.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _random.Next(minInclusive, maxExclusive)
            : maxExclusive < minInclusive ? _random.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
