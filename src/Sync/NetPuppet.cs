/*
 * Turns a local creature into a puppet that copies a remote agent's synced state. Bind stores the
 * model and its AgentSync key. AfterEnter disables behavior trees, pauses movement and damage,
 * applies the last synced HP and position, and replays animation. LateUpdate, only on a client
 * follower, eases the transform toward the synced target and writes the same point into the model.
 * Unbind, also called from OnDisable, resumes movement only if this component paused it.
 */
using Atomicrops.Core.Agent2;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.ViewUtils;
using Atomicrops.Game.EnemySystem;
using BehaviorDesigner.Runtime;
using AtomicropsOnline.Coop;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    // Imita uma criatura remota puxando a posição dela a cada frame.
    internal class NetPuppet : MonoBehaviour
    {
        /// <summary>
        /// Per-frame blend factor is 1 − exp(−14·dt). At 60 fps (dt ≈ 0.0167) that is about 0.21 of
        /// the remaining gap, which keeps the easing independent of frame rate.
        /// </summary>
        private const float SmoothRate = 14f;
        /// <summary>
        /// Compared as a squared distance (25). A target more than 5 units away is jumped to
        /// directly.
        /// </summary>
        private const float SnapDistance = 5f;

        public bool Active { get; private set; }

        private MvaAgentModel3 _model;
        private int _key;
        private MoveController _move;
        /// <summary>
        /// Set only when AfterEnter paused a running controller, so Unbind never resumes a pause
        /// made elsewhere.
        /// </summary>
        private bool _pausedMove;
        private float _nextDealerCheck;

        internal static NetPuppet GetOrAdd(GameObject go)
        {
            var existing = go.GetComponent<NetPuppet>();
            return existing != null ? existing : go.AddComponent<NetPuppet>();
        }

        internal void Bind(MvaAgentModel3 model)
        {
            _model = model;
            _key = AgentSync.Key(model.GetCollectionId(), model._GetIdx());
            Active = true;
        }

        // Chamado depois que a criatura entrou na cena do host:
        // puppet — sem IA, sem movimento, sem dano, com a posição puxada.
        internal void AfterEnter()
        {
            foreach (var b in GetComponents<Behavior>())
                if (b != null) b.DisableBehavior();

            _move = GetComponent<MoveController>();
            if (_move != null && !_move.IsPaused())
            {
                _move.Pause();
                _pausedMove = true;
            }

            DisableDealers();

            if (AgentSync.Instance != null && AgentSync.Instance.TryGetLastHp(_key, out int syncedHp))
            {
                var enemy = GetComponent<Enemy>();
                if (enemy != null)
                {
                    // SetHealth runs inside the CoopState.Remote() scope. Mathf.Max keeps the
                    // value at 1 or more, so a synced 0 becomes 1.
                    using (CoopState.Remote())
                        enemy.SetHealth(Mathf.Max(1, syncedHp));
                }
            }

            if (AgentSync.Instance != null && AgentSync.Instance.TryGetTarget(_key, out Vector2 snap))
                transform.position = new Vector3(snap.x, snap.y, transform.position.z);

            EnemyAnimSync.Instance?.Replay(_key, gameObject);
        }

        internal void Unbind()
        {
            if (_pausedMove && _move != null) _move.Resume();
            _pausedMove = false;
            _move = null;
            _model = null;
            Active = false;
        }

        private void DisableDealers()
        {
            foreach (var dealer in GetComponentsInChildren<DamageDealer>(true))
                if (dealer != null && dealer.IsDealingDamage()) dealer.DisableDealingDamage();
        }

        private void LateUpdate()
        {
            if (!Active || _model == null || !CoopState.ClientFollower) return;

            // Dealers are disabled again every 0.5 s of unscaled time, so the check keeps running
            // even when the time scale is 0.
            if (Time.unscaledTime >= _nextDealerCheck)
            {
                _nextDealerCheck = Time.unscaledTime + 0.5f;
                DisableDealers();
            }

            if (AgentSync.Instance == null || !AgentSync.Instance.TryGetTarget(_key, out Vector2 target))
                return;

            Vector2 current = transform.position;
            Vector2 next = (target - current).sqrMagnitude > SnapDistance * SnapDistance
                ? target
                : Vector2.Lerp(current, target, 1f - Mathf.Exp(-SmoothRate * Time.deltaTime));

            // The model's grid position is updated along with the transform so that both hold the
            // same point.
            transform.position = new Vector3(next.x, next.y, transform.position.z);
            ((GridPartitionPointBase)_model).SetPostion(next);
        }

        private void OnDisable()
        {
            // Active is true only between Bind and Unbind, so a puppet that was never bound skips
            // the cleanup.
            if (Active) Unbind();
        }
    }
}
