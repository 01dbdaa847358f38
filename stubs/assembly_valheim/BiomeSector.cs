// Stand-in for the game's BiomeSector (assembly_valheim): the biome at one corner of a heightmap.
public struct BiomeSector
{
    public Heightmap.Biome Biome;

    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
}
