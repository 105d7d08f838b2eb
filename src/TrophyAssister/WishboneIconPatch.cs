/*
 * Harmony postfix on the HUD's UpdateStatusEffects that, while TrophyFinder reports a target,
 * tints red the Icon image of each HUD status element whose paired status effect is an SE_Finder.
 * Prepare skips the patch when either the method or the status-element list field cannot be found.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrophyAssister
{
    // Paint the wishbone's status icon red while a trophy is being tracked. Each status element
    // has an "Icon" Image child.
    [HarmonyPatch]
    internal static class WishboneIconPatch
    {
        private static readonly FieldInfo IconsField = AccessTools.Field(typeof(global::Hud), "m_statusEffects");
        private static readonly Color IconRed = new Color(1f, 0.30f, 0.25f, 1f);

        /// <summary>
        /// Harmony calls Prepare before patching, and a false result leaves the method unpatched.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null && IconsField != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(global::Hud), "UpdateStatusEffects");

        private static void Postfix(global::Hud __instance, List<StatusEffect> statusEffects)
        {
            if (!TrophyFinder.HasTarget || statusEffects == null) return;
            try
            {
                var elements = IconsField.GetValue(__instance) as List<RectTransform>;
                if (elements == null) return;
                // Elements and effects are paired by index, and the loop stops at the shorter
                // list.
                for (var i = 0; i < statusEffects.Count && i < elements.Count; i++)
                    if (statusEffects[i] is SE_Finder && elements[i] != null)
                    {
                        var icon = elements[i].Find("Icon")?.GetComponent<Image>();
                        if (icon != null) icon.color = IconRed;
                    }
            }
            catch (System.Exception) { }
        }
    }
}
