/*
 * Mirrors the server's objects in a static table keyed by packet id: the static Set reads an id,
 * destroys and forgets the object when no bytes follow, and otherwise creates it on first sight
 * and passes each entry of the property map to the instance Set. Sprites and sounds load in
 * coroutines run on Main.instance, not on the object itself. An animation plays only once both the
 * sprite data and the anim name are known, so either may arrive first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An object of the world, made, changed and removed by OBJECT packets: an id, then a ValueMap of
/// properties, or nothing to remove it.
/// </summary>
public class WorldObject : MonoBehaviour {

    public static Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();
    public static int volume = 100;

    private SpritePlayerRenderer player;
    private SpriteData data;
    private string anim;
    private LifeBar lifeBar;

    public static void Set(InPacket packet) {
        var id = packet.GetReader().ReadInt32();
        objects.TryGetValue(id, out var obj);
        // Removing an unknown id does nothing; a known one leaves the table at once, while Destroy
        // takes effect at the end of the frame.
        if (packet.Available() == 0) {
            if (obj != null)
                Destroy(obj.gameObject);
            objects.Remove(id);
            return;
        }
        if (obj == null) {
            obj = new GameObject("Object " + id).AddComponent<WorldObject>();
            obj.player = obj.gameObject.AddComponent<SpritePlayerRenderer>();
            // Makes the renderer, so that flip, order and alpha hold before the sprite has loaded.
            obj.player.SetSpriteData(null);
            objects[id] = obj;
        }
        foreach (var pair in (ValueMap)packet.readValue())
            obj.Set(pair.Key, pair.Value);
    }

    void Set(string key, object value) {
        var position = transform.position;
        // Values are cast to the type each key expects, so an x sent as an int rather than a float
        // throws InvalidCastException; unknown keys are ignored.
        if (key.Equals("x"))
            transform.position = new Vector3((float)value, position.y, position.z);
        else if (key.Equals("y"))
            transform.position = new Vector3(position.x, (float)value, position.z);
        else if (key.Equals("sprite"))
            Main.instance.StartCoroutine(LoadSprite((string)value));
        else if (key.Equals("anim")) {
            anim = (string)value;
            Play();
        }
        else if (key.Equals("flip"))
            player.FlipX((int)value != 0);
        else if (key.Equals("order"))
            player.SetOrder((int)value);
        else if (key.Equals("alpha"))
            player.SetAlpha((float)value);
        else if (key.Equals("sound"))
            Main.instance.StartCoroutine(LoadSound((string)value));
        else if (key.Equals("life")) {
            // The bar goes by itself after ten seconds without a value; the next one makes it again.
            if (lifeBar == null) {
                lifeBar = Instantiate(Resources.Load<GameObject>("LifeBar")).GetComponent<LifeBar>();
                lifeBar.transform.SetParent(transform, false);
            }
            lifeBar.Set((int)value);
        }
    }

    void Play() {
        if (data != null && anim != null && data.HasAnimation(anim))
            player.Play(anim);
    }

    IEnumerator LoadSprite(string name) {
        yield return Loader.Load(name);
        // The coroutine runs on Main.instance and can outlive this object, so this check drops the
        // result when the object was destroyed during the load.
        if (this != null) {
            data = (SpriteData)Loader.Get(name);
            player.SetSpriteData(data);
            Play();
        }
    }

    IEnumerator LoadSound(string name) {
        yield return Loader.Load(name);
        if (this != null) {
            var audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
                audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.clip = (AudioClip)Loader.Get(name);
            // volume is a percentage: 100 gives 1.0, 50 gives 0.5.
            audioSource.volume = volume * 0.01f;
            audioSource.Play();
        }
    }
}
