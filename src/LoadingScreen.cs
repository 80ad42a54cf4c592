/*
 * Shows a full-screen overlay that plays a sprite animation from a resource: Show arms a 10 s
 * countdown, Hide shortens it to 2 s, and when it runs out LateUpdate deactivates the object and
 * drops its sprite data.
 */
using UnityEngine;

public class LoadingScreen : MonoBehaviour {

    public SpritePlayerImage fg;
    private float time;
    private float hide;
    private float limit;

    void LateUpdate() {
        transform.SetAsLastSibling();
        hide -= Time.deltaTime;
        if (hide <= 0) {
            gameObject.SetActive(false);
            fg.SetSpriteData(null);
        }
    }

    public void Hide() {
        hide = 2;
    }

    public void Show(string name) {
        var data = Resources.Load<TextAsset>(name);
        fg.SetSpriteData(new SpriteData(data.bytes));
        gameObject.SetActive(true);
        hide = 10;
    }
}
