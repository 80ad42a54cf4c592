/*
 * Downloads named assets over HTTP and keeps them in one static cache shared by every caller,
 * keyed by the requested name. Load is a coroutine that marks the name with a null placeholder and
 * picks a request type from the file extension. It retries up to three times and stores a texture,
 * a SpriteData or an audio clip, which Get then reads. A second load of the same name waits for
 * the first instead of downloading again, and Clear drops entries by name prefix or all at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class Loader {

    /// <summary>
    /// A null value means a load of that name is still running.
    /// </summary>
    private static Dictionary<string, object> cache = new Dictionary<string, object>();

    public static IEnumerator Load(string name) {
        if (name == null || name.Length == 0)
            yield break;

        object value;
        // Another load owns this name, so poll every 0.1 s until its value is non-null or the
        // entry is removed; this waits at least once even when the asset is already present.
        if (cache.TryGetValue(name, out value)) {
            do {
                yield return new WaitForSeconds(0.1f);
            }
            while (cache.TryGetValue(name, out value) && value == null);
            yield break;
        }

        // The placeholder is set before the first yield so that callers arriving later take the
        // waiting branch above.
        cache[name] = null;
        // Names starting with "http" are used as full URLs; any other name is appended to the
        // fixed base path.
        var url = name.StartsWith("http") ? name : "http://srv.example/virtles/" + name;

        // A 200 or 404 response ends the loop; any other code disposes the request and waits 0.5 s
        // before the next of the three attempts.
        for (int i = 0; i < 3; i++) {
            UnityWebRequest www;

            if (name.EndsWith(".png") || name.EndsWith(".jpg")) {
                www = UnityWebRequestTexture.GetTexture(url);
                yield return www.SendWebRequest();
                Debug.Log("Loader loaded " + name + " " + www.responseCode);
                if (www.responseCode == 200) {
                    cache[name] = DownloadHandlerTexture.GetContent(www);
                    www.Dispose();
                    break;
                }
                else if (www.responseCode == 404) {
                    // A missing image is replaced by the built-in "Unknown" resource, so a 404
                    // never leaves the entry null.
                    cache[name] = Resources.Load<Texture2D>("Unknown");
                    Debug.LogError("Not found image " + name);
                    www.Dispose();
                    break;
                }
            }
            else if (name.EndsWith(".spr")) {
                www = UnityWebRequest.Get(url);
                yield return www.SendWebRequest();
                Debug.Log("Loader loaded " + name + " " + www.responseCode);
                if (www.responseCode == 200) {
                    cache[name] = new SpriteData(www.downloadHandler.data);
                    www.Dispose();
                    break;
                }
                else if (www.responseCode == 404) {
                    cache[name] = new SpriteData(Resources.Load<TextAsset>("Unknown").bytes);
                    Debug.LogError("Not found sprite " + name);
                    www.Dispose();
                    break;
                }
            }
            else if (name.EndsWith(".ogg") || name.EndsWith(".mp3")) {
                var loader = new WWW(url);
                yield return loader;
                cache[name] = loader.GetAudioClip();
                break;
            }
            else {
                Debug.LogError("Wrong load " + name);
                break;
            }

            www.Dispose();
            yield return new WaitForSeconds(0.5f);
        }
        // A failed load is dropped, so a later load of the name tries again.
        if (cache.TryGetValue(name, out value) && value == null)
            cache.Remove(name);
    }

    public static object Get(string name) {
        // Reading an asset counts as progress, so the loading screen's countdown drops to 2 s.
        Main.instance.loadingScreen.Hide();
        cache.TryGetValue(name, out var value);
        if (value == null)
            Debug.LogError("Loader.Get null " + name);
        return value;
    }

    /// <summary>
    /// Keys are collected first because removing from the dictionary while enumerating it would
    /// throw.
    /// </summary>
    public static void Clear(string prefix) {
        var list = new List<string>();
        foreach (var pair in cache) {
            if (pair.Key.StartsWith(prefix))
                list.Add(pair.Key);
        }
        foreach (var pair in list) {
            cache.Remove(pair);
            Debug.Log("Clear " + pair);
        }
    }

    public static void Clear() {
        cache.Clear();
    }
}
