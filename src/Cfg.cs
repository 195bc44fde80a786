/*
 * Binds every setting of the mod to a BepInEx config file and keeps each as a static entry, which
 * other code reads through its Value. Bind has to run before any of these fields or the per-model
 * arrays are read, because until then they hold null. The recipe, station and cargo entries for
 * each sled model sit in arrays parallel to SledSpec.All, at the model's position there. CargoOf
 * uses that same position to turn a model's cargo text into a width and a height.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Sledding.Core;

namespace Sledding;

/// <summary>
/// All settings of the mod, bound to its BepInEx config file. Most of them are admin-only.
/// </summary>
public static class Cfg
{
    /// <summary>
    /// Each of these stays null until Bind assigns it.
    /// </summary>
    public static ConfigEntry<float> MaxSpeed;
    public static ConfigEntry<float> SafeDrop;
    public static ConfigEntry<float> BreakDrop;
    public static ConfigEntry<bool> RiderCanBeHurt;
    public static ConfigEntry<bool> CrashThrowsRider;
    public static ConfigEntry<float> PushStamina;
    public static ConfigEntry<string> TrackRecipe;
    public static ConfigEntry<string> TrackStation;
    public static ConfigEntry<float> RunMaxSpeed;
    public static ConfigEntry<bool> RunDigsBed;
    public static ConfigEntry<bool> ClassicRunPieces;
    public static ConfigEntry<KeyCode> KitCycleKey;
    public static ConfigEntry<KeyCode> KitExtendKey;
    public static ConfigEntry<string> PortalRecipe;
    public static ConfigEntry<bool> SkillBonuses;
    public static ConfigEntry<float> SkillGain;
    public static ConfigEntry<bool> ShowControls;
    public static ConfigEntry<bool> ShowRunStats;
    public static ConfigEntry<float> Volume;

    public static void Bind(ConfigFile c)
    {
        // A single attributes object marks every admin-only entry. The key bindings, the two
        // display switches and Volume are bound without it, so each player keeps their own value.
        ConfigurationManagerAttributes admin = new() { IsAdminOnly = true };
        // The loop index into this array also indexes Recipe, Station, Cargo and the three default
        // arrays, so all of them must follow the order of SledSpec.All.
        SledSpec[] all = SledSpec.All;

        // one recipe, station and cargo setting per model
        for (int i = 0; i < all.Length; i++)
        {
            SledSpec spec = all[i];
            // Builds key names by upper-casing the first letter of the id. An id "bob" gives the
            // keys "BobRecipe", "BobStation" and "BobCargo". Ids must be non-empty, or Id[0]
            // throws.
            string name = char.ToUpperInvariant(spec.Id[0]) + spec.Id.Substring(1);
            // The default and the display name come from the private arrays at the same index, so
            // they need at least as many entries as SledSpec.All.
            Recipe[i] = c.Bind("1 - Sleds", name + "Recipe", DefaultRecipe[i],
                new ConfigDescription($"Build cost of the {Names[i].ToLowerInvariant()}, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            Station[i] = c.Bind("1 - Sleds", name + "Station", DefaultStation[i],
                new ConfigDescription($"Crafting station that has to be near when building the {Names[i].ToLowerInvariant()} (prefab name, empty for none).", null, admin));
            // The default text comes from the model's own size: a width of 4 and a height of 2
            // give "4x2". The text is only parsed later, in CargoOf.
            Cargo[i] = c.Bind("1 - Sleds", name + "Cargo", $"{spec.CargoWidth}x{spec.CargoHeight}",
                new ConfigDescription($"Cargo slots of the {Names[i].ToLowerInvariant()}, width x height (up to 8x4). Applies to sleds loaded after the change; shrink it only while they are empty.", null, admin));
        }

        // AcceptableValueRange keeps the value in range, so a MaxSpeed of 100 written in the file
        // is read as 60.
        MaxSpeed = c.Bind("1 - Sleds", "MaxSpeed", 28f,
            new ConfigDescription("Top speed in m/s (28 m/s is about 100 km/h). Air drag already slows sleds down long before on all but the steepest slopes.", new AcceptableValueRange<float>(8f, 60f), admin));
        SafeDrop = c.Bind("1 - Sleds", "SafeDropHeight", 6f,
            new ConfigDescription("A sled lands unharmed from a free fall up to this height in metres. Only the speed straight into the ground counts: sliding down a steep mountainside is never a fall.", new AcceptableValueRange<float>(2f, 40f), admin));
        BreakDrop = c.Bind("1 - Sleds", "BreakDropHeight", 15f,
            new ConfigDescription("From a free fall of this height or more the sled breaks (between the two it takes damage). Its riders are hurt then, but a sled never kills.", new AcceptableValueRange<float>(4f, 80f), admin));
        RiderCanBeHurt = c.Bind("1 - Sleds", "RiderCanBeHurt", true,
            new ConfigDescription("Riders take damage when their sled breaks or they are thrown off (always leaving them at least 1 health).", null, admin));
        CrashThrowsRider = c.Bind("1 - Sleds", "CrashThrowsRider", true,
            new ConfigDescription("Hitting a tree, rock or wall at speed throws the riders off.", null, admin));
        PushStamina = c.Bind("1 - Sleds", "PushStamina", 6f,
            new ConfigDescription("Stamina per second for kicking off with the feet (forward key).", new AcceptableValueRange<float>(0f, 40f), admin));

        // Every run piece shares this one cost and station, unlike the per-model sled settings
        // above.
        TrackRecipe = c.Bind("4 - Sled runs", "RunPieceRecipe", "Wood:6,Resin:2",
            new ConfigDescription("Build cost of each sled run piece (its boards are waxed with resin), \"Item:amount,Item:amount\" (item prefab names).", null, admin));
        TrackStation = c.Bind("4 - Sled runs", "RunPieceStation", "piece_workbench",
            new ConfigDescription("Crafting station that has to be near when building sled run pieces (prefab name, empty for none).", null, admin));
        RunMaxSpeed = c.Bind("4 - Sled runs", "RunMaxSpeed", 45f,
            new ConfigDescription("Top speed on a built run in m/s (45 m/s is about 160 km/h). A run's groomed lining glides far better than open snow, so a long steep run gets very fast.", new AcceptableValueRange<float>(10f, 80f), admin));
        RunDigsBed = c.Bind("4 - Sled runs", "RunPressesIntoSlope", true,
            new ConfigDescription("A run piece built on a slope lowers the ground under its trough to just below its floor (never heaps it up, and not where the slope stands more than 2 m above the floor), so no hump pokes into the run.", null, admin));
        ClassicRunPieces = c.Bind("4 - Sled runs", "ClassicRunPiecesInHammer", false,
            new ConfigDescription("Show the ready-made run pieces of 1.2 to 1.4 (whole troughs with their banks) in the hammer again, beside the run kit. Runs built from them load and ride either way. Needs a restart.", null, admin));
        // Overload with a plain description string and no attributes, so the key is set by each
        // player.
        KitCycleKey = c.Bind("4 - Sled runs", "KitNextPieceKey", KeyCode.J,
            "While building: step to the next piece of the hammer's tab (with Shift: back), its ghost shown at once. The build menu still has every piece.");
        KitExtendKey = c.Bind("4 - Sled runs", "KitExtendKey", KeyCode.K,
            "While building: extend the run kit's run at the open end you look at: its whole cross-section (plates, banks, walls, dividers) once more, in the floor shape chosen in the hammer (or its own). Each piece costs what it costs by hand.");
        PortalRecipe = c.Bind("4 - Sled runs", "PortalPieceRecipe", "FineWood:10,GreydwarfEye:10,SurtlingCore:2",
            new ConfigDescription("Build cost of each sled portal piece (the way in and the way out), \"Item:amount,Item:amount\" (item prefab names). As with the game's portal, ore and the like do not go through.", null, admin));

        SkillBonuses = c.Bind("3 - Skill", "SkillBonuses", true,
            new ConfigDescription("The sledding skill helps its rider: better grip and steering, a little less drag, safe landings from higher up and less wear on the sled. Off: the skill still grows but does nothing.", null, admin));
        SkillGain = c.Bind("3 - Skill", "SkillGainRate", 1f,
            new ConfigDescription("How fast the sledding skill grows (1 = about as fast as the game's riding skill, 0 = not at all). On top of the world's own skill gain setting.", new AcceptableValueRange<float>(0f, 5f), admin));

        // Client section: none of these entries gets the admin attributes.
        ShowControls = c.Bind("2 - Client", "ShowControls", true,
            "Show the controls in the corner when you sit down on a sled.");
        ShowRunStats = c.Bind("2 - Client", "ShowRunStats", true,
            "After a long run, show its length, top speed and how far down it went.");
        // The range 0 to 1 makes this a factor on the game's own effects volume, never a boost
        // above it.
        Volume = c.Bind("2 - Client", "Volume", 1f,
            new ConfigDescription("Volume of the runners' hiss and scrape (on top of the game's effects volume).", new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>The effective cargo size of a model: its own setting, or its default when the setting does not parse.</summary>
    public static void CargoOf(SledSpec spec, out int w, out int h)
    {
        // A spec that is not in SledSpec.All gives -1. Null is then passed, so ParseCargo falls
        // back to the spec's built-in width and height. Bind must have run first, or Cargo[i] is
        // still null.
        int i = Array.IndexOf(SledSpec.All, spec);
        SledSpec.ParseCargo(i >= 0 ? Cargo[i].Value : null, spec.CargoWidth, spec.CargoHeight, out w, out h);
    }

    /// <summary>
    /// Allocated at type initialization with one slot per model, and filled only by Bind.
    /// </summary>
    public static ConfigEntry<string>[] Recipe = new ConfigEntry<string>[SledSpec.All.Length];
    public static ConfigEntry<string>[] Station = new ConfigEntry<string>[SledSpec.All.Length];
    public static ConfigEntry<string>[] Cargo = new ConfigEntry<string>[SledSpec.All.Length];

    /// <summary>
    /// Defaults in SledSpec.All order, one per model, in the same "Item:amount" form the recipe
    /// entries expect.
    /// </summary>
    private static readonly string[] DefaultRecipe =
        { "Wood:10,LeatherScraps:4", "FineWood:10,Bronze:2,DeerHide:2", "FineWood:12,Silver:4,WolfPelt:3,LeatherScraps:4", "FineWood:20,BlackMetal:6,LoxPelt:4,LinenThread:8", "FineWood:10,Iron:8,LeatherScraps:6" };
    /// <summary>
    /// Station prefab per model, at the same index as its recipe.
    /// </summary>
    private static readonly string[] DefaultStation = { "piece_workbench", "forge", "forge", "piece_artisanstation", "forge" };
    /// <summary>
    /// Display names, used lower-cased inside the config descriptions.
    /// </summary>
    private static readonly string[] Names = { "Wooden sled", "Bronze-shod sled", "Mountain sled", "Great sled", "Racing bob" };
}
