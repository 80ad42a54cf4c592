/*
 * Applies preferences to the client. Init fills first-run defaults and applies the canvas scale,
 * camera field of view and screen orientation, and Set stores a server-sent value and reapplies
 * all three. Get adds device and screen details to the stored map for the init packet.
 */
using UnityEngine;
using UnityEngine.UI;

public class PropsImpl {

    public static void Init() {
        var lang = Props.Get("lang");
        // The default language follows the system language: 1 for Russian, 2 for Ukrainian and 0
        // otherwise.
        if (lang == null) {
            if (Application.systemLanguage == SystemLanguage.Russian)
                lang = 1;
            else if (Application.systemLanguage == SystemLanguage.Ukrainian)
                lang = 2;
            else
                lang = 0;
            Props.Set("lang", lang);
        }

        if (Props.Get("gui") == null) {
                Props.Set("gui", "Flat/");
        }

        if (Props.Get("host") == null) {
            Props.Set("host", "game.example");
            Props.Set("port", 20202);
        }

        UpdateCanvas();
        UpdateCamera();
        UpdateOrientation();
    }

    public static ValueMap Get() {
        var map = Props.Get();
        map.Set("version", Application.version);
        map.Set("platform", GetPlatform());
        map.Set("id", SystemInfo.deviceUniqueIdentifier);
        map.Set("width", Screen.width);
        map.Set("height", Screen.height);
        return map;
    }

    public static void Set(string key, object value) {
        Props.Set(key, value);

        UpdateCanvas();
        UpdateCamera();
        UpdateOrientation();
    }

    public static string GetPlatform() {
        return "windows";
    }

    protected static void UpdateCanvas() {
        Main.instance.canvas.GetComponent<CanvasScaler>().scaleFactor = (int)Props.Get("canvas", 1);
    }

    protected static void UpdateCamera() {
        // Sets the vertical field of view so that half the screen height, Screen.height / 32 /
        // camera in world units, fits at distance -DIST; 640 pixels at camera 1 gives 20 units.
        Camera.main.fieldOfView = 2 * Mathf.Atan(Screen.height / 32f / (int)Props.Get("camera", 1) / -WorldCamera.DIST) * Mathf.Rad2Deg;
    }

    private static void UpdateOrientation() {
        // 1, the default, means portrait, 0 means auto-rotation and any other value landscape
        // left.
        Screen.orientation = (int)Props.Get("orientation", 1) switch {
            1 => ScreenOrientation.Portrait,
            0 => ScreenOrientation.AutoRotation,
            _ => ScreenOrientation.LandscapeLeft
        };
    }

}
