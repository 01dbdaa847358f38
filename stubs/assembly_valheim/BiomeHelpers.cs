// Stand-in for the game's BiomeHelpers (assembly_valheim): a biome flag to its index and back.
public static class BiomeHelpers
{
    public static int ToIndex(Heightmap.Biome biome)
    {
        int index = 0;
        for (int bits = (int)biome; bits != 0; bits >>= 1) index++;
        return index;
    }

    public static Heightmap.Biome ToBiome(Heightmap.BiomeIndex index) =>
        index == Heightmap.BiomeIndex.None ? Heightmap.Biome.None : (Heightmap.Biome)(1 << ((int)index - 1));
}
