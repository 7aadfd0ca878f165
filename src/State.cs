/*
 * Enemy behaviour states; each value's int is the enemy's behaviour state index.
 */
namespace NightTerror
{
    public enum State
    {
        Roam,
        Search,
        Manifest,
        Hunt
    }
}
