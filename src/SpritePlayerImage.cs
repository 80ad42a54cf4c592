/*
 * Draws the current animation frame into a UI Image and ignores the flip flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpritePlayerImage : SpritePlayer {

    protected Image image;

    public void Update() {
        base.Update();
        if (image != null && data != null) {
            image.sprite = data.GetSprite(animation, time, out _);
        }
    }

    public override void SetSpriteData(SpriteData data) {
        // The Image must exist before the base call, which plays the first animation and so sets
        // image.sprite; an Image added here keeps its aspect ratio.
        if (image == null) {
            image = GetComponent<Image>();
        }
        if (image == null) {
            image = gameObject.AddComponent<Image>();
            image.preserveAspect = true;
        }
        base.SetSpriteData(data);
    }

    public override void Play(string name) {
        base.Play(name);
        image.sprite = data.GetSprite(animation, time, out _);
    }

    public void SetSpeed(float speed) {

    }

    public new void FlipX(bool flag) {

    }

    public new void SetOrder(int order) {

    }
}
