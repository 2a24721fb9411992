// Stand-in for MonoMod's HookEndpointManager, which no registry here serves: the detour itself is
// handed on to Lib.Harmony. Only the shape the plug-in uses: void instance methods with no
// parameters, hooked by Action<Action<T>, T>.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // The method whose next call runs its original body, as a hook's orig asks.
        [ThreadStatic]
        private static MethodBase passedThrough;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        // Takes off a hook equal to the one given: the same method and target.
        public static void Remove(MethodBase method, Delegate hook) => hooks.GetValueOrDefault(method)?.Remove(hook);

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            Delegate[] chain = hooks[__originalMethod].ToArray();
            if (passedThrough == __originalMethod || chain.Length == 0)
            {
                passedThrough = null;
                return true;
            }
            typeof(HookEndpointManager).GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(__originalMethod.DeclaringType)
                .Invoke(null, BindingFlags.DoNotWrapExceptions, null, new[] { __originalMethod, chain, chain.Length - 1, __instance }, null);
            return false;
        }

        // The last hook added runs first; its orig runs the one before, and the first's the original.
        private static void Run<T>(MethodBase method, Delegate[] chain, int index, T self)
        {
            if (index >= 0)
            {
                ((Action<Action<T>, T>)chain[index])(next => Run(method, chain, index - 1, next), self);
                return;
            }
            passedThrough = method;
            method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
