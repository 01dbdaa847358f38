// Stand-in for the game's IMonoUpdater (assembly_valheim): a component updated from a list by
// MonoUpdatersExtra.CustomUpdate instead of its own Update.
public interface IMonoUpdater
{
    void CustomUpdate(float deltaTime, float time);
}
