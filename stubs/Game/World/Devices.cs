// Game stand-in: farm devices and screens of the world part: the well, the info screen with its minimap, the panther's swipe.
using System;
using System.Collections;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Atomicrops.Game.Scenes.Farm.Devices
{
    // A named animation on a simple sprite puppet; onComplete runs when it ends.
    public partial class WellPuppet : MonoBehaviour
    {
        public float ClipLength = 0.6f;
        public string Current = "Idle";
        private Action _pending;

        public void Play(string anim) => Play(anim, null);

        public void Play(string anim, Action onComplete)
        {
            StopAllCoroutines();
            // A clip restarted before its end still ends as it would have: its callback runs with the new one's.
            if (anim == Current) onComplete = _pending + onComplete;
            Current = anim;
            _pending = onComplete;
            if (onComplete != null) StartCoroutine(_end(onComplete));
        }

        private IEnumerator _end(Action onComplete)
        {
            yield return new WaitForSeconds(ClipLength);
            _pending = null;
            onComplete();
        }
    }

    // The farm's well: walking into it fills the watering can (then it rests until the pour animation ends).
    // No physics runs in the stand-in: the trigger is raised when the local player comes within Radius.
    public partial class WellUnlimited : MonoBehaviour
    {
        public WellPuppet _puppet;
        public WellPuppet _puppetUpper;
        public SoundItem Bucket;
        public GameObject _wellSplash;
        public int WaterCapacity = 10;
        public float Radius = 1.2f;
        private bool _isPaused;
        private bool _inside;
        public int Pours;

        private void Update()
        {
            var p = PlayerComp.I;
            bool near = p != null && ((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude <= Radius * Radius;
            if (near == _inside) return;
            _inside = near;
            if (near) OnTriggerEnter2D(p.GetComponentInChildren<Collider2D>());
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (_isPaused) return;
            _isPaused = true;
            Pours++;
            var water = GameData.I.Water;
            if (water.Get() < WaterCapacity) water.Set(WaterCapacity);
            Vector3 pos = transform.position;
            if (_puppet != null)
                _puppet.Play("Action_nr", () =>
                {
                    _isPaused = false;
                    if (_puppet != null) _puppet.Play("Idle");
                    if (_puppetUpper != null) _puppetUpper.Play("Idle");
                });
            else _isPaused = false;
            if (_puppetUpper != null) _puppetUpper.Play("Action_nr");
            if (Bucket != null) Bucket.PlayOneShot(pos);
            if (_wellSplash != null) SimplePool.Spawn(_wellSplash, pos + new Vector3(0f, 0.5f, 0f), Quaternion.identity);
        }
    }
}

namespace Atomicrops.Game.Configs
{
    // The map on the info screen: the player's icon sits on the farm's grid (3 pixels per cell).
    public partial class UiMinimap : MonoBehaviour
    {
        public Transform IconGrp;
        public RectTransform PlayerIconTrans;
        public SpriteAnimClip PlayerIcon;

        internal void Build()
        {
            var grp = new GameObject("IconGrp", typeof(RectTransform));
            grp.transform.SetParent(transform, false);
            IconGrp = grp.transform;
            var icon = new GameObject("PlayerIcon", typeof(RectTransform));
            icon.transform.SetParent(IconGrp, false);
            PlayerIconTrans = (RectTransform)icon.transform;
            PlayerIconTrans.sizeDelta = new Vector2(10f, 10f);
            icon.AddComponent<Image>();
            var face = new GameObject("Face", typeof(RectTransform));
            face.transform.SetParent(icon.transform, false);
            face.AddComponent<Image>();
            face.AddComponent<AnimatorLite2>();
            PlayerIcon = new SpriteAnimClip { Name = "PlayerIcon" };
        }

        private void Update()
        {
            var p = PlayerComp.I;
            if (p == null || PlayerIconTrans == null) return;
            var c = Atomicrops.Core.GridSystem.BarrierUtils.WorldPointToGridCoord(p.transform.position) - ConfigGame.I.SlotsOffset;
            PlayerIconTrans.anchoredPosition = new Vector2(c.x, c.y) * 3f;
        }
    }
}

// The info screen (with the minimap), opened and closed from the HUD.
public partial class UiInfoScreen : MonoBehaviour
{
    private GameObject _panel;

    public bool IsShown() => _panel != null && _panel.activeSelf;

    internal void Build()
    {
        _panel = new GameObject("InfoPanel", typeof(RectTransform));
        _panel.transform.SetParent(transform, false);
        var map = new GameObject("UiMinimap", typeof(RectTransform));
        map.transform.SetParent(_panel.transform, false);
        map.AddComponent<Atomicrops.Game.Configs.UiMinimap>().Build();
        _panel.SetActive(false);
    }

    public void Show() => _panel?.SetActive(true);
    public void Hide() => _panel?.SetActive(false);
}

// A boss's swipe: a quick lunge at the player it targets.
public partial class PantherAChannel0Swipe : MonoBehaviour
{
    public float Reach = 3f;

    private void Go()
    {
        Vector2 from = transform.position;
        Vector2 target = AiWorldQuery.GetPlayerOrCameraPosition();
        transform.position = Vector2.MoveTowards(from, target, Reach);
    }

    public void Swipe() => Go();
}
