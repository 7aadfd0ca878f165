namespace NightTerror
{
    // NightTerrorAI.Update compares the states by number: Search is 1, Hunt is 3.
    public enum State
    {
        Roam,
        Search,
        Manifest,
        Hunt
    }
}
