// Replacement for MonoMod's HookEndpointManager (MonoMod is not served by any registry): it really detours, handing
// the work on to Lib.Harmony. Only the form that the plugin uses: an instance method with no arguments and an
// Action<Action<T>, T> hook.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();

        [ThreadStatic]
        private static bool runningOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            hooks[method] = hookDelegate;
            harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out Delegate hook) && hook.Equals(hookDelegate))
            {
                hooks.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        // Runs before the hooked method's body on every call: it calls the hook in its place, with an orig that lets
        // the body run.
        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (runningOriginal || !hooks.TryGetValue(__originalMethod, out Delegate hook))
            {
                runningOriginal = false;
                return true;
            }
            Action<object> orig = self =>
            {
                runningOriginal = true;
                __originalMethod.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
            };
            hook.DynamicInvoke(orig, __instance);
            return false;
        }
    }
}
