/*
 * Hooks optional methods in other loaded assemblies so a birth mark survives when another mod
 * replaces a creature. Find looks the type up by assembly name, and Prepare skips the patch when
 * the type is absent.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StarbornBreeding.Gameplay
{
    public static class Compat
    {
        // Resolved at patch time, not at class load.
        internal static Type Find(string assembly, string type)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == assembly) return a.GetType(type, false);
            return null;
        }

        // CluckFighters turns a hen through its own method; the mark is carried to what it creates.
        [HarmonyPatch]
        private static class HenTurnsFighter
        {
            private static MethodBase Target()
            {
                Type t = Find("CluckFighters", "CluckFighters.Gameplay.HenBrood");
                return t == null ? null : AccessTools.Method(t, "Turn");
            }

            /// <summary>
            /// Returns false when the assembly or method is absent, so Harmony skips this patch
            /// instead of failing.
            /// </summary>
            private static bool Prepare() { return Target() != null; }
            private static MethodBase TargetMethod() { return Target(); }

            private static void Prefix(UnityEngine.Component __instance)
            {
                Blessing.BeginCarry(__instance != null ? __instance.GetComponent<Character>() : null);
            }

            private static System.Exception Finalizer(System.Exception __exception)
            {
                Blessing.EndCarry();
                return __exception;
            }
        }
    }
}
