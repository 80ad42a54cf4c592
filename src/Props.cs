/*
 * Stores preferences in PlayerPrefs as strings with a one-letter type prefix ("i", "f" or "s"). It
 * keeps the stored key names tab-joined under "names", so Get() can rebuild the whole map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Props {

    static ValueMap map = new ValueMap();

    public static ValueMap Get() {
        var map = new ValueMap();

        if (!PlayerPrefs.HasKey("names"))
            return map;

        var names = PlayerPrefs.GetString("names").Split('\t');
        Debug.Log("Prefs " + PlayerPrefs.GetString("names"));
        for (int i = 0; i < names.Length; i++) 
            map[names[i]] = Get(names[i]);
        return map;
    }

    public static object Get(string name, object def = null) {
        if (!PlayerPrefs.HasKey(name))
            return def;

        var str = PlayerPrefs.GetString(name);
        // The first character picks the type, so "i20202" returns the int 20202; any other prefix
        // returns def.
        if (str[0] == 'i')
            return int.Parse(str.Substring(1));
        if (str[0] == 'f')
            return float.Parse(str.Substring(1));
        if (str[0] == 's')
            return str.Substring(1);

        return def;
    }

    public static void Set(string key, object value) {
        // The key list is held as a set, so setting an existing key again does not duplicate its
        // name.
        var keys = PlayerPrefs.HasKey("names") ? new HashSet<string>(PlayerPrefs.GetString("names").Split('\t')) : new HashSet<string>();
        if (value == null) {
            PlayerPrefs.DeleteKey(key);
            keys.Remove(key);
        }
        else {
            if (value is int)
                PlayerPrefs.SetString(key, "i" + value);
            else if (value is float)
                PlayerPrefs.SetString(key, "f" + value);
            else if (value is string)
                PlayerPrefs.SetString(key, "s" + value);
            else {
                // Any other type is logged and rejected before anything is saved.
                Debug.LogError("Wrong type found");
                return;
            }
            keys.Add(key);
        }

        PlayerPrefs.SetString("names", string.Join("\t", keys));
        PlayerPrefs.Save();
    }

}
