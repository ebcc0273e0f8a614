// Game stand-in: in-world interactions (InGameSelectable: the player presses the interact key near an object) and their tooltips.
using System;
using System.Collections.Generic;
using Atomicrops.Game.Player;
using UnityEngine;

namespace Atomicrops.Core.InGameSelectable
{
    public partial class InGameSelectable : MonoBehaviour
    {
        public const KeyCode InteractKey = KeyCode.E;
        private static readonly List<InGameSelectable> Live = new List<InGameSelectable>();
        private static InGameSelectable _nearest;
        private static int _nearestFrame = -1;

        public bool DoProximity;
        public float Radius = 1.5f;
        public event Action OnInteracted;
        private bool _paused;
        private float _nextRepeat;

        public bool IsPaused() => _paused;
        public void Pause() => _paused = true;
        public void Resume() => _paused = false;

        // The interaction itself: what the object does is whatever listens to OnInteracted.
        public void _Interacted()
        {
            if (_paused || !isActiveAndEnabled) return;
            OnInteracted?.Invoke();
        }

        // Holding the interact key repeats the interaction every half second.
        private void _TryInteractRepeat()
        {
            if (Time.time < _nextRepeat) return;
            _nextRepeat = Time.time + 0.5f;
            _Interacted();
        }

        private void OnEnable() => Live.Add(this);
        private void OnDisable() => Live.Remove(this);

        private void Update()
        {
            if (!DoProximity || _paused || Nearest() != this) return;
            if (Input.GetKeyDown(InteractKey)) _Interacted();
            else if (Input.GetKey(InteractKey)) _TryInteractRepeat();
        }

        // The selectable the player would use now: the closest unpaused one within its radius.
        public static InGameSelectable Nearest()
        {
            if (_nearestFrame == Time.frameCount) return _nearest;
            _nearestFrame = Time.frameCount;
            _nearest = null;
            var p = PlayerComp.I;
            if (p == null) return null;
            float best = float.MaxValue;
            foreach (var s in Live)
            {
                if (s == null || s._paused || !s.DoProximity) continue;
                float d = ((Vector2)s.transform.position - (Vector2)p.transform.position).sqrMagnitude;
                if (d <= s.Radius * s.Radius && d < best) { best = d; _nearest = s; }
            }
            return _nearest;
        }

        public static IEnumerable<InGameSelectable> All() => Live.ToArray();
    }

    // Text shown over a selectable (with a cost and its icon for things that cost something).
    public partial class InGameSelectableTooltip : MonoBehaviour
    {
        public bool CostTooltip;
        public CostType Icon;
        public bool ShowInteractGlyph;
        public bool DontLoc;
        public Vector2 Offset;
        public string Text = "";
        public string Cost = "";

        public void SetText(string text, string cost)
        {
            Text = text ?? "";
            Cost = cost ?? "";
        }
    }
}
