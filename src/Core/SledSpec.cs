using System;
using System.Globalization;

namespace Sledding.Core
{
    /// <summary>
    /// The five sleds and what sets them apart. Sizes are in metres, Mass in kg; Drag, OffRun,
    /// RunTop, Runners, Grip and Steering are factors on the shared physics of SledMath and Sled
    /// (1 = the plain wooden sled).
    /// </summary>
    public sealed class SledSpec
    {
        public string Id { get; private init; }
        /// <summary>Piece prefab name and text key; "_desc" is appended for the description.</summary>
        public string Prefab => "sled_" + Id;
        /// <summary>1 to 5; picks the model's style.</summary>
        public int Tier { get; private init; }
        public int Seats { get; private init; }
        public float Length { get; private init; }
        public float Width { get; private init; }
        public float Mass { get; private init; }
        public float Health { get; private init; }
        /// <summary>Tow rope length.</summary>
        public float Rope { get; private init; }
        /// <summary>Air drag.</summary>
        public float Drag { get; private init; }
        /// <summary>Drag and runner friction off a built run, on top of the others.</summary>
        public float OffRun { get; private init; }
        /// <summary>Top speed on a built run, times RunMaxSpeed.</summary>
        public float RunTop { get; private init; }
        /// <summary>Runner friction.</summary>
        public float Runners { get; private init; }
        /// <summary>Side grip.</summary>
        public float Grip { get; private init; }
        public float Steering { get; private init; }
        public int CargoWidth { get; private init; }
        public int CargoHeight { get; private init; }

        // Each model's Length puts the back of its cargo area (SledModel's CargoBack) exactly on
        // the back end of its deck, 4 cm in from the tail, and its Width keeps the runners at the
        // model's spacing; the wooden sled's values give Sled's field defaults (runners at ±0.28,
        // flat from -0.7).

        /// <summary>Bent wood and leather: grips on grass, one bundle.</summary>
        public static readonly SledSpec Wood = new SledSpec
        {
            Id = "wood", Tier = 1, Seats = 1, Length = 1.56f, Width = 0.62f, Mass = 20f, Health = 120f, Rope = 2.5f,
            Drag = 1f, OffRun = 1f, RunTop = 1f, Runners = 1f, Grip = 1f, Steering = 1f, CargoWidth = 1, CargoHeight = 1,
        };

        /// <summary>
        /// In the order of Cfg's defaults and names: wood, bronze, silver, great, bob.
        /// </summary>
        public static readonly SledSpec[] All =
        {
            Wood,
            // Bronze shoes: glides and steers better, takes a knock; three bundles.
            new SledSpec
            {
                Id = "bronze", Tier = 2, Seats = 1, Length = 1.76f, Width = 0.68f, Mass = 26f, Health = 200f, Rope = 2.5f,
                Drag = 0.95f, OffRun = 1f, RunTop = 1f, Runners = 0.8f, Grip = 1.15f, Steering = 1.15f, CargoWidth = 3, CargoHeight = 1,
            },
            // The mountain sled: the least drag and friction, the best grip and steering; four bundles.
            new SledSpec
            {
                Id = "silver", Tier = 3, Seats = 1, Length = 1.96f, Width = 0.72f, Mass = 24f, Health = 200f, Rope = 2.8f,
                Drag = 0.85f, OffRun = 1f, RunTop = 1f, Runners = 0.6f, Grip = 1.3f, Steering = 1.3f, CargoWidth = 4, CargoHeight = 1,
            },
            // The great sled: long, broad and heavy, two seats, slow to turn; a real load.
            new SledSpec
            {
                Id = "great", Tier = 4, Seats = 2, Length = 2.84f, Width = 0.96f, Mass = 55f, Health = 350f, Rope = 3.5f,
                Drag = 1.1f, OffRun = 1f, RunTop = 1f, Runners = 0.9f, Grip = 1.1f, Steering = 0.8f, CargoWidth = 4, CargoHeight = 2,
            },
            // The racing bob: slick on a run and 30 % faster there, heavy and draggy off it; one bag.
            new SledSpec
            {
                Id = "bob", Tier = 5, Seats = 2, Length = 2.48f, Width = 0.6f, Mass = 65f, Health = 300f, Rope = 3f,
                Drag = 0.8f, OffRun = 1.5f, RunTop = 1.3f, Runners = 0.7f, Grip = 1.2f, Steering = 0.9f, CargoWidth = 1, CargoHeight = 1,
            },
        };

        /// <summary>The spec with this id; null for an unknown id or null.</summary>
        public static SledSpec ById(string id)
        {
            foreach (SledSpec s in All)
                if (s.Id == id) return s;
            return null;
        }

        /// <summary>
        /// "4x2" -> 4 wide, 2 high. Null, empty or malformed text gives the defaults; the result is
        /// held to 1..8 by 1..4.
        /// </summary>
        public static void ParseCargo(string text, int defaultWidth, int defaultHeight, out int w, out int h)
        {
            w = defaultWidth;
            h = defaultHeight;
            string[] parts = (text ?? "").Split('x', 'X');
            if (parts.Length == 2
                && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pw)
                && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ph))
            {
                w = pw;
                h = ph;
            }
            w = Math.Max(1, Math.Min(8, w));
            h = Math.Max(1, Math.Min(4, h));
        }
    }
}
