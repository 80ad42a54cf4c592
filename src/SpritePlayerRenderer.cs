/*
 * Draws the current animation frame with a SpriteRenderer using the default material from Main,
 * and also sets flip, sorting order and alpha on that renderer.
 */
using UnityEngine;

public class SpritePlayerRenderer : SpritePlayer {
    protected SpriteRenderer renderer;

    public void Update() {
        base.Update();
        if (renderer != null && data != null) {
            renderer.sprite = data.GetSprite(animation, time, out var flip);
            // Sheets with "Front" animations carry facing in their frames, so the per-frame flip
            // bit is applied only to other sheets.
            if (!data.hasFront)
                renderer.flipX = flip;
        }
    }

    public override void SetSpriteData(SpriteData data) {
        // The renderer is found or added before the base call, because that call plays the first
        // animation through it.
        if (renderer == null) {
            renderer = GetComponent<SpriteRenderer>();
        }
        if (renderer == null) {
            renderer = gameObject.AddComponent<SpriteRenderer>();
        }
        renderer.sharedMaterial = Main.instance.defaultMaterial;
        base.SetSpriteData(data);
    }

    public override void Play(string name) {
        base.Play(name);
        renderer.sprite = data.GetSprite(animation, time, out var flip);
        if (!data.hasFront)
            renderer.flipX = flip;
    }

    public void SetSpeed(float speed) {

    }

    public new void FlipX(bool flag) {
        if (renderer != null) {
            renderer.flipX = flag;
        }
    }

    public new void SetOrder(int order) {
        if (renderer != null) {
            renderer.sortingOrder = order;
        }
    }

    public virtual void SetAlpha(float value) {
        if (renderer != null) {
            // Only the alpha changes; the color channels keep their values.
            var color = renderer.color;
            color.a = value;
            renderer.color = color;
        }
    }
}
