/*
 * Tracks the time since the current animation began and looks that animation up by name in its
 * SpriteData, so subclasses can draw the matching sprite.
 */
using UnityEngine;

public class SpritePlayer : MonoBehaviour
{
    protected SpriteData data;
    protected ushort[] animation;
    protected float time;

    public void Update() {
        time += Time.deltaTime;
    }

    public virtual void SetSpriteData(SpriteData data) {
        this.data = data;
        if (data != null) {
            Play(data.GetAnimations()[0]);
        }
    }

    public virtual void Play(string name) {
        time = 0;
        animation = data.GetAnimation(name);
    }

    public void FlipX(bool flag) {

    }

    public void SetOrder(int order) {

    }

}
