// Stand-in for the host game's stats screen: shown while Tab is held, with its own texts on a screen canvas.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public float showTimer;
    CanvasGroup group;
    void Awake()
    {
        instance = this;
        var canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 1;
        group = gameObject.AddComponent<CanvasGroup>(); group.alpha = 0;
        TMP_FontAsset font = null; foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) font = f;
        string[] lines = { "STATS", "LEVEL", "TOTAL HAUL", "UPGRADES" };
        for (int i = 0; i < lines.Length; i++)
        {
            var go = new GameObject(lines[i], typeof(RectTransform)); go.transform.SetParent(transform, false);
            var r = (RectTransform)go.transform; r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(40, -260 - i * 60); r.sizeDelta = new Vector2(520, 50);
            var text = go.AddComponent<TextMeshProUGUI>(); text.font = font; text.fontSize = i == 0 ? 48 : 36; text.text = lines[i];
        }
    }
    void Update()
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        showTimer = keyboard != null && keyboard.tabKey.isPressed ? 0.2f : Mathf.Max(0, showTimer - Time.deltaTime);
        group.alpha = showTimer > 0 ? 1 : 0;
    }
}
