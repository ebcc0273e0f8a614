/*
 * Logs details about corpse creation for the first four CorpseSpawner deaths only, after
 * EnemyOnOnDeath runs. The Postfix finds the nearest EnemyCorpseArtController within 3 units of
 * the spawner and logs its state through Describe. It also starts a coroutine on the plugin
 * instance that later logs every visible sprite within 2 units of the death point. The static
 * counter is never reset, so these logs stop for the rest of the session.
 */
using System.Collections;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch(typeof(CorpseSpawner), "EnemyOnOnDeath")]
    internal static class CorpseDiagPatch
    {
        private static int _logs;
        private static void Postfix(CorpseSpawner __instance)
        {
            // The counter is incremented before the check, so calls 1 to 4 log and the fifth and
            // later calls return at once.
            if (++_logs > 4) return;
            var at = (Vector2)__instance.transform.position;
            EnemyCorpseArtController best = null;
            // Holds a squared distance, so only corpses closer than 3 units count; a corpse 2
            // units away gives 4 < 9 and is kept.
            float bestSqr = 9f;
            foreach (var c in Object.FindObjectsOfType<EnemyCorpseArtController>())
            {
                float d = ((Vector2)c.transform.position - at).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = c; }
            }
            Plugin.Log.LogInfo("[Diag] Corpo criado: " + __instance.name + " -> " + Describe(best));
            Plugin.Instance.StartCoroutine(Around(at, __instance.name));
        }
        private static IEnumerator Around(Vector2 at, string who)
        {
            // Waits run one after the other: the first log comes 1 s after the death and the
            // second 3 s after that.
            foreach (float wait in new[] { 1f, 3f })
            {
                yield return new WaitForSeconds(wait);
                // A sorted set drops renderers that repeat the same root, renderer and sprite
                // name, and gives a stable order in the log line.
                var seen = new System.Collections.Generic.SortedSet<string>();
                foreach (var sr in Object.FindObjectsOfType<SpriteRenderer>())
                {
                    if (sr == null || !sr.enabled || sr.sprite == null) continue;
                    // 4 is the squared radius, so renderers more than 2 units from the death point
                    // are skipped.
                    if (((Vector2)sr.transform.position - at).sqrMagnitude > 4f) continue;
                    var root = sr.transform.root;
                    // Skips anything under the local player or a remote player, so only enemy and
                    // corpse art is left in the log.
                    if (root.GetComponentInChildren<Atomicrops.Game.Player.PlayerComp>() != null) continue;
                    if (root.GetComponent<RemotePlayer>() != null) continue;
                    seen.Add(root.name + "/" + sr.name + ":" + sr.sprite.name);
                }
                Plugin.Log.LogInfo("[Diag] Perto da morte de " + who + " (+" + wait + "s): "
                    + string.Join(" | ", seen));
            }
        }
        private static IEnumerator Later(EnemyCorpseArtController corpse)
        {
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo("[Diag] Corpo 1 s depois: " + Describe(corpse));
        }
        private static string Describe(EnemyCorpseArtController c)
        {
            // A null corpse means nothing was found inside the search radius.
            if (c == null) return "nenhum corpo perto";
            var sb = new StringBuilder(c.name + " ativo=" + c.gameObject.activeInHierarchy
                + " pos=" + (Vector2)c.transform.position + " escala=" + c.transform.lossyScale);
            // Passing true includes inactive children, so hidden corpse parts are also listed with
            // their enabled and active flags.
            foreach (var sr in c.GetComponentsInChildren<SpriteRenderer>(true))
                sb.Append(" | " + sr.name + ": on=" + sr.enabled + "/" + sr.gameObject.activeInHierarchy
                    + " sprite=" + (sr.sprite != null ? sr.sprite.name : "null")
                    + " cor=" + sr.color + " camada=" + sr.sortingLayerName + "/" + sr.sortingOrder);
            return sb.ToString();
        }
    }
}
