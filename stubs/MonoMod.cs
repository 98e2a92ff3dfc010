// Stand-in for MonoMod.RuntimeDetour's hook manager: each hook is a real detour, handed on to
// Lib.Harmony. A hook(orig, self) replaces every call of the method; orig runs the hook added
// before it, or the original method.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic]
        private static MethodBase passThrough;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            methodHooks.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                methodHooks.Remove(hook);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            List<Delegate> methodHooks = hooks[__originalMethod];
            if (passThrough == __originalMethod || methodHooks.Count == 0)
            {
                passThrough = null;
                return true;
            }
            CallHook(__originalMethod, methodHooks.Count, __instance);
            return false;
        }

        /// <summary>
        /// The original is invoked with no arguments, and each hook gets only orig and self, with
        /// any result discarded, so this stub fits only void methods without parameters; MonoMod
        /// hooks receive the method's arguments and return its value.
        /// </summary>
        private static void CallHook(MethodBase method, int count, object self)
        {
            if (count == 0)
            {
                passThrough = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            Delegate hook = hooks[method][count - 1];
            Action<object> next = target => CallHook(method, count - 1, target);
            Delegate orig = Delegate.CreateDelegate(hook.GetType().GetGenericArguments()[0], next.Target, next.Method);
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }, null);
        }
    }
}
