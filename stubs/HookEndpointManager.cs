// A small working replacement for MonoMod's HookEndpointManager: the detouring is handed to Lib.Harmony.
// Only void instance methods with no other arguments are hooked, as the plugin hooks no others.
using System;
using System.Collections.Generic;
using System.Reflection;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set by a hook's orig just before it calls the method again, so that call runs the method's own body.
        [ThreadStatic]
        private static MethodBase runOwnBody;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                Patch(method);
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var methodHooks))
                methodHooks.Remove(hookDelegate);
        }

#if NET
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");

        private static void Patch(MethodBase method) =>
            harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
#else
        // The plugin only compiles against this build; the host runs the net10.0 one.
        private static void Patch(MethodBase method) => throw new PlatformNotSupportedException("Hooks run on the net10.0 build");
#endif

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (runOwnBody == __originalMethod)
            {
                runOwnBody = null;
                return true;
            }
            var methodHooks = hooks[__originalMethod].ToArray();
            if (methodHooks.Length == 0)
                return true;
            Call(__originalMethod, methodHooks, methodHooks.Length - 1, __instance);
            return false;
        }

        // The last hook added runs first; its orig runs the hook added before it, and the first hook's orig the
        // method's own body.
        private static void Call(MethodBase method, Delegate[] methodHooks, int index, object instance)
        {
            if (index < 0)
            {
                runOwnBody = method;
                method.Invoke(instance, null);
                return;
            }
            Action<object> orig = self => Call(method, methodHooks, index - 1, self);
            var hook = methodHooks[index];
            var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            hook.DynamicInvoke(Delegate.CreateDelegate(origType, orig.Target, orig.Method), instance);
        }
    }
}
