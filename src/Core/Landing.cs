namespace Sledding.Core
{
    /// <summary>
    /// How a landing went, as <see cref="SledMath.Judge"/> rates it. The default value is a
    /// harmless landing from no height.
    /// </summary>
    public struct Landing
    {
        /// <summary>The free-fall height the speed into the ground stands for, in metres.</summary>
        public float Height;
        /// <summary>Share of the sled's health lost, 0 to 1.</summary>
        public float SledDamage;
        public bool Breaks;
        /// <summary>Damage to each rider, only when the sled breaks.</summary>
        public float RiderDamage;
    }
}
