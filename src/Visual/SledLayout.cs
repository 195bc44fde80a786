using UnityEngine;

namespace Sledding.Visual
{
    /// <summary>
    /// What <see cref="SledModel.Create"/> hands to the prefab builder: the model and the
    /// places on it (all in the sled's local space) that seats, colliders, rope and cargo use.
    /// </summary>
    internal sealed class SledLayout
    {
        public GameObject Root;
        /// <summary>Height of the deck's top.</summary>
        public float Deck;
        public float RunnerWidth;
        /// <summary>Distance of each runner's centre line from the middle.</summary>
        public float RunnerX;
        /// <summary>Where the runners' flat starts and ends along z.</summary>
        public float FlatBack, FlatFront;
        /// <summary>Where the tow rope is tied.</summary>
        public Vector3 Tow;
        /// <summary>The inactive load models, shown by how full the cargo is.</summary>
        public GameObject LoadSmall, LoadBig;
        /// <summary>Backward lean of each seat in degrees; null for none.</summary>
        public float[] SeatLean;
        /// <summary>Seat points on the deck, front seat first.</summary>
        public Vector3[] Seats;
        public Bounds Hull;
        public Vector3 BowCenter;
        public float BowRadius;
        /// <summary>The cargo area on the deck.</summary>
        public Bounds Cargo;
    }
}
