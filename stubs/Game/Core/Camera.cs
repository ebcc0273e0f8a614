// Game stand-in: the camera system (main camera that follows a target, viewport helpers).
using UnityEngine;

namespace Atomicrops.Core.CameraSystem
{
    public partial class CameraFollow : MonoBehaviour
    {
        public static CameraFollow I { get; private set; }
        private Transform _target;
        private bool _look = true;

        private void Awake() => I = this;

        public void SetTarget(Transform target) => _target = target;
        public Transform GetTarget() => _target;
        public void DisableLook() => _look = false;
        public void EnableLook() => _look = true;
        public bool IsLookEnabled() => _look;

        private void LateUpdate()
        {
            if (_target != null) transform.position = new Vector3(_target.position.x, _target.position.y, -10f);
        }
    }

    public static partial class CameraHelper
    {
        public static event System.Action OnResolutionChanged;

        public static Camera GetMain() => Camera.main;

        // The world rectangle that the main camera shows.
        public static Rect GetViewportRect()
        {
            var cam = GetMain();
            if (cam == null) return new Rect(-16f, -9f, 32f, 18f);
            float h = cam.orthographicSize * 2f, w = h * Screen.width / Mathf.Max(1f, Screen.height);
            var p = cam.transform.position;
            return new Rect(p.x - w / 2f, p.y - h / 2f, w, h);
        }

        public static void DoResolutionChanged() => OnResolutionChanged?.Invoke();
    }

    public static partial class CameraSystemStandIn
    {
        public static void Build(Transform target)
        {
            var go = new GameObject("MainCamera");
            go.tag = "MainCamera";
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 9f;
            go.AddComponent<CameraFollow>().SetTarget(target);
            var cull = new GameObject("CullingCamera").AddComponent<Camera>();
            cull.orthographic = true;
            cull.orthographicSize = 9f;
            cull.transform.SetParent(go.transform, false);
        }
    }
}

// Player input layer: raw movement can be switched off during cutscenes.
public partial class InputHelperRewired : SharedLib.SingletonSceneScopeAutoLoad<InputHelperRewired>
{
    private bool _rawMove = true;
    public void EnableRawMove() => _rawMove = true;
    public void DisableRawMove() => _rawMove = false;
    public bool IsRawMoveEnabled() => _rawMove;
}

// The pause menu screen (pauses the time with itself as token while shown).
public partial class UiScreenPause : MonoBehaviour
{
    private void OnEnable() => TimeManager.I?.Pause(this);
    private void OnDisable() => TimeManager.I?.Unpause(this);
}

// A reward screen (an upgrade or loot to pick; pauses the time with itself as token while shown).
public partial class UiScreenReward : MonoBehaviour
{
    private void OnEnable() => TimeManager.I?.Pause(this);
    private void OnDisable() => TimeManager.I?.Unpause(this);
}
