/*
 * Sizes a UI bar to a value, and destroys its object 10 seconds after the last Set call.
 */
using UnityEngine;

public class LifeBar : MonoBehaviour {

    public RectTransform bar;

    private float time;

    private void Update () {
        time -= Time.deltaTime;
        if (time < 0) {
            Destroy(gameObject);
        }
    }

    public void Set(int value) {
        bar.sizeDelta = new Vector2(value * 0.64f, bar.sizeDelta.y);
        time = 10;
    }

}
