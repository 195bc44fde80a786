namespace Sledding.Core
{
    /// <summary>What a sled's runners are on; SledMath gives each its friction and side grip.</summary>
    public enum Surface
    {
        Snow,
        Ice,
        Run,
        Grass,
        Mud,
        Moss,
        Ash,
        WoodFloor,
        StoneFloor,
        Sand,
        Straw,
    }
}
