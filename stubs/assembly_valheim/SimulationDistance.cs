// Stand-in for the game's SimulationDistance (assembly_valheim): the near square/circle of zones around the player
// and the distant band beyond it, by level.
public struct SimulationDistance : System.IEquatable<SimulationDistance>
{
    public SimulationDistance(int near, int distant, bool classic)
    {
        NearSimulationDistance = near;
        TotalSimulationDistance = near + distant;
        IsClassic = classic;
    }

    public int NearSimulationDistance { get; }
    public int TotalSimulationDistance { get; }
    public bool IsClassic { get; }

    // Level 0 is the smallest area (3 by 3 zones near); the game's default is level 1 (5 by 5).
    public static SimulationDistance GetSimulationDistance(int level)
        => new SimulationDistance(System.Math.Max(0, level) + 1, 2, false);

    public bool Equals(SimulationDistance other)
        => NearSimulationDistance == other.NearSimulationDistance && TotalSimulationDistance == other.TotalSimulationDistance && IsClassic == other.IsClassic;
    public override bool Equals(object obj) => obj is SimulationDistance other && Equals(other);
    public override int GetHashCode() => NearSimulationDistance * 397 ^ TotalSimulationDistance * 31 ^ (IsClassic ? 1 : 0);
}
