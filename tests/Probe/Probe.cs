using System.Linq;
using BepInEx;
using HarmonyLib;

namespace SteadyFrame.Tests.Probe
{
    // Patches the game methods its config names under other mods' Harmony ids ("Patches": owner>Type:Method,
    // separated by ';') in Awake, before SteadyFrame starts; logs how many game methods each of SteadyFrame's
    // Harmony ids patches once SteadyFrame has started and once it has gone.
    [BepInPlugin("steadyframe.tests.probe", "Probe", "1.0.0")]
    [BepInDependency("ru.renvitia.steadyframe", BepInDependency.DependencyFlags.SoftDependency)]
    public class Probe : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var patch in Config.Bind("Probe", "Patches", "").Value.Split(';').Where(p => p.Length > 0))
            {
                var parts = patch.Split('>');
                new Harmony(parts[0]).Patch(AccessTools.Method(parts[1]), postfix: new HarmonyMethod(typeof(Probe), nameof(Nothing)));
            }
        }

        private static void Nothing()
        {
        }

        private void Start() => Logger.LogInfo("SteadyFrame patches after Start: " + Census());

        private void OnDestroy() => Logger.LogInfo("SteadyFrame patches after OnDestroy: " + Census());

        private static string Census()
        {
            var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners.Distinct())
                .Where(o => o.StartsWith("ru.renvitia.steadyframe")).GroupBy(o => o).OrderBy(g => g.Key)
                .Select(g => $"{g.Key} {g.Count()}").ToList();
            return owners.Count == 0 ? "none" : string.Join(", ", owners);
        }
    }
}
