// The start. The plug-in loads through Plugin.Load with every Harmony patch applied and
// every dialog line registered, and the heartbeat ticks.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DetectiveRoutine.Dialog;
using Example;
using HarmonyLib;
using SOD.Common.Lib;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class StartTests : HostTest
    {
        private const string HarmonyId = "melvaro.detectiveroutine";

        [Fact]
        public void LoadsWithEveryPatchAndLineAndTheHeartbeatTicks()
        {
            Assert.Contains(Host.Log, e => e.Source?.SourceName == "Detective Routine" && (e.Data as string) == "Detective Routine 1.6.0 loaded.");

            // Every patch method of every patch class sits on its target under the plug-in's id.
            var failed = new List<string>();
            var targets = new HashSet<MethodBase>();
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                var attributes = HarmonyMethodExtensions.GetFromType(type);
                if (attributes.Count == 0) continue;
                var methods = AccessTools.GetDeclaredMethods(type);
                var lister = methods.FirstOrDefault(m => m.IsDefined(typeof(HarmonyTargetMethods)));
                var info = HarmonyMethod.Merge(attributes);
                var on = lister != null
                    ? ((IEnumerable<MethodBase>)lister.Invoke(null, null)).ToList()
                    : new List<MethodBase> { AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes) };
                var patches = methods.Where(m => m.IsStatic && (m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix))
                    || m.IsDefined(typeof(HarmonyTranspiler)) || m.IsDefined(typeof(HarmonyFinalizer))
                    || m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer")).ToList();
                Assert.NotEmpty(patches);
                foreach (var target in on)
                {
                    targets.Add(target);
                    var applied = target == null ? null : Harmony.GetPatchInfo(target);
                    foreach (var patch in patches)
                        if (applied == null || !applied.Prefixes.Concat(applied.Postfixes).Concat(applied.Transpilers).Concat(applied.Finalizers)
                                .Any(p => p.owner == HarmonyId && p.PatchMethod == patch))
                            failed.Add($"{type.FullName}.{patch.Name} on {target?.DeclaringType?.Name}.{target?.Name ?? info.methodName}");
                }
            }
            Assert.Empty(failed);
            var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(HarmonyId)).ToHashSet();
            Assert.True(ours.SetEquals(targets), "patched methods: " + string.Join(", ", ours.Select(m => m.DeclaringType.Name + "." + m.Name)));
            Assert.True(targets.Count >= 45, $"{targets.Count} patched methods");

            // Every line the registry made is a dr_ line known to SOD.Common and in the game's dialogs.
            var lines = Dialogs.KnownModDialogs.Where(d => d.Name.StartsWith("dr_")).ToList();
            Assert.Equal(lines.Count, lines.Select(d => d.Name).Distinct().Count());
            Assert.True(DeadPresetProbe.Ours.Count >= 25, $"{DeadPresetProbe.Ours.Count} lines kept");
            foreach (var pointer in DeadPresetProbe.Ours) Assert.Contains(lines, d => d.Preset.Pointer == pointer);
            foreach (var line in lines) Assert.Contains(line.Preset, Toolbox.Instance.allDialog.ToArray());

            // The heartbeat ticks: the clock moves and the enforcer rotas are set shortly after the
            // new game, which staggers the captains' hours (the city gives them all 9 to 5).
            Assert.Single(UnityEngine.Object.FindObjectsOfType<DetectiveRoutine.Effects.Heartbeat>());
            float start = SessionData.Instance.gameTime;
            Host.Run(1f);
            Assert.True(SessionData.Instance.gameTime >= start + 1f - 1e-3f);
            Assert.True(City.Divisions.Select(d => d.director.job.startTimeDecimalHour).Distinct().Count() > 1);
            Assert.Empty(Host.Errors());
        }
    }
}
