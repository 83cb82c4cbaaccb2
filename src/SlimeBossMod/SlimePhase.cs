/*
 * Lists the slime boss's four phases, valued 0 through 3.
 */
namespace SlimeBossMod
{
    public enum SlimePhase
    {
        Fire = 0,
        Frost = 1,
        Poison = 2,
        Shield = 3
    }
}
