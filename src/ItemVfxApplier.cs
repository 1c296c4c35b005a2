using System;
using UnityEngine;

namespace BraviNia
{
    /// Fizyczne podpięcie sparkles z template to docelowego prefabu (dziecko),
    /// usuwanie efektów rootowych (żeby nie spauniły się przy piecu/ciele gracza).
    public static class ItemVfxApplier
    {
        /// Kopiuje/aplikuje sparkles z template (jeśli nie ma dziecka o tej samej nazwie).
        /// Zwraca instancję dziecka (nową lub istniejącą), jeśli się udało.
        public static UnityEngine.GameObject ApplyTemplateSparkles(
            UnityEngine.GameObject targetPrefab,
            UnityEngine.Transform templateSparkles,
            bool debugLog = false,
            string debugPrefix = null)
        {
            if (targetPrefab == null || templateSparkles == null)
                return null;

            // Istnieje już child o tej samej nazwie?
            var existing = ItemUtils.FindChildRecursiveByName(targetPrefab.transform, templateSparkles.name);
            // Returning an existing child makes repeated calls idempotent per prefab, so
            // rebuilding on each ObjectDB load does not stack sparkles.
            if (existing != null) return existing.gameObject;

            try
            {
                var inst = UnityEngine.Object.Instantiate(templateSparkles.gameObject);
                inst.name = templateSparkles.name;
                // worldPositionStays false, so the local values copied below are taken relative to
                // the target.
                inst.transform.SetParent(targetPrefab.transform, false);
                inst.transform.localPosition = templateSparkles.localPosition;
                inst.transform.localRotation = templateSparkles.localRotation;
                inst.transform.localScale    = templateSparkles.localScale;
                return inst;
            }
            catch (Exception e)
            {
                if (debugLog) Debug.LogWarning($"{debugPrefix} Failed cloning sparkles onto {targetPrefab.name}: {e}");
                return null;
            }
        }

        /// Usuwa WSZYSTKIE efekty cząsteczkowe będące na ROOTCIE.
        public static void StripRootParticleSystems(
            UnityEngine.GameObject targetPrefab,
            bool debugLog = false,
            string debugPrefix = null)
        {
            if (targetPrefab == null) return;
            try
            {
                var roots = targetPrefab.GetComponents<UnityEngine.ParticleSystem>();
                // Destroy is deferred to the end of the frame, so the components still exist when
                // this method returns.
                foreach (var ps in roots) UnityEngine.Object.Destroy(ps);

                var rends = targetPrefab.GetComponents<UnityEngine.ParticleSystemRenderer>();
                // The renderer is removed as well so no empty renderer stays on the root after its
                // system is gone.
                foreach (var r in rends) UnityEngine.Object.Destroy(r);
            }
            catch (Exception e)
            {
                if (debugLog) Debug.LogWarning($"{debugPrefix} Failed stripping root ParticleSystems on {targetPrefab.name}: {e}");
            }
        }

        /// Szybki układ typowy dla weapon-crate:
        /// 1) aplikuje sparkles (dziecko), 2) wymiata efekty z rootu.
        public static UnityEngine.GameObject ApplySparklesAndCleanRoot(
            UnityEngine.GameObject targetPrefab,
            UnityEngine.Transform templateSparkles,
            bool debugLog = false,
            string debugPrefix = null)
        {
            // Sparkles are attached first; they sit on a child, so stripping the root afterwards
            // leaves them in place.
            var child = ApplyTemplateSparkles(targetPrefab, templateSparkles, debugLog, debugPrefix);
            StripRootParticleSystems(targetPrefab, debugLog, debugPrefix);
            return child;
        }
    }
}
