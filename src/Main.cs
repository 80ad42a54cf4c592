/*
 * Acts as the client entry point: Start loads preferences, opens a file playback or TCP connection
 * and sends an init packet holding the preference map. OnPacket dispatches each incoming packet by
 * type to the loader cache, GUI tree, world objects, camera, microphone queue or preferences.
 * Outgoing traffic is the keys the server asked to watch, sent from Update, and GUI changes queued
 * by ChangeGUI and flushed by SendUI every 0.25 s or before a key press. LateUpdate applies queued
 * layout rebuilds and plays queued microphone audio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Main : MonoBehaviour {

    public static Main instance;

    public WorldCamera worldCamera;
    public LoadingScreen loadingScreen;
    public Canvas canvas;
    public AudioSource audioSource;

    public Material defaultMaterial;
    public Material hideBigMaterial;
    public Material hideSmallMaterial;

    /// <summary>
    /// These are static so a reconnect target survives the scene reload; a port of 0 means no
    /// target has been set yet.
    /// </summary>
    static string host;
    static short port;
    BaseConnection conn;
    /// <summary>
    /// Keys the server registered through key packets; pressedKeys holds those whose press was
    /// sent, so a release is sent only after a press.
    /// </summary>
    HashSet<KeyCode> keys = new HashSet<KeyCode>();
    HashSet<KeyCode> pressedKeys = new HashSet<KeyCode>();
    /// <summary>
    /// Pending GUI values by id; a later change of the same id replaces the earlier one before it
    /// is sent.
    /// </summary>
    Dictionary<string, object> uiChange = new Dictionary<string, object>();
    HashSet<RectTransform> uiRebuild = new HashSet<RectTransform>();
    float lastClick;
    float lastUI;
    Queue<float[]> micQueue = new Queue<float[]>();
    bool uiChangeLock;

    void Start() {
        Debug.unityLogger.logEnabled = false;
        try {
            Application.targetFrameRate = 30;
            // instance is set before PropsImpl.Init because its canvas update reads Main.instance.
            instance = this;
            PropsImpl.Init();
            loadingScreen.Show("Loading");

            // A "packets" directory in the working directory switches to file playback instead of
            // the network.
            if (new DirectoryInfo("packets").Exists) {
                conn = FileConnection.CreateConnection(OnPacket);
            }
            else {
                // Preferences are read only on the first start; after a reconnect the static host
                // and port already hold the new target.
                if (port == 0) {
                    host = (string)Props.Get("host");
                    port = (short)(int)Props.Get("port");
                }
                conn = TCP.CreateConnection(host, port, OnPacket);
            }

            var packet = new OutPacket(PacketType.init);
            var map = PropsImpl.Get();
            foreach (var pair in map)
                Debug.Log("Got pref " + pair.Key + " " + pair.Value);
            map.Write(packet);
            conn.Send(packet);

        }
        catch (Exception ex) {
            // Any failure during startup shows the disconnect screen and then quits.
            Debug.LogError(ex);
            StartCoroutine(Quit());
        }
    }

    void OnDestroy() {
        TCP.Destroy();
        instance = null;
    }

    void Update() {
        TCP.Update();

        if (Time.realtimeSinceStartup - lastUI >= 0.25f)
            SendUI();

        // Only during file playback, "t" toggles the time scale between 1 and 10.
        if (Input.GetKeyDown("t") && conn is FileConnection) {
            Time.timeScale = Time.timeScale < 5 ? 10 : 1;
        }

        foreach (var key in keys) {
            // Single-character keys are not sent while a text field has focus, so typing does not
            // act as game input; pending GUI changes are flushed first so the server sees field
            // values before the key.
            if (Input.GetKeyDown(key) && !(key.ToString().Length == 1 && IsInputFieldFocused())) {
                SendUI();
                Key(key, true);
                pressedKeys.Add(key);
            }
            else if (Input.GetKeyUp(key) && pressedKeys.Contains(key)) {
                Key(key, false);
                pressedKeys.Remove(key);
            }
        }
    }

    void LateUpdate() {
        foreach (var rect in uiRebuild) {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            Debug.Log("Rebuild ui " + rect);
        }
        uiRebuild.Clear();

        // Plays one queued microphone chunk at a time as mono 8000 Hz audio, destroying the
        // previous clip before replacing it.
        if (!audioSource.isPlaying && micQueue.Count != 0) {
            var floats = micQueue.Dequeue();
            Destroy(audioSource.clip);
            audioSource.clip = AudioClip.Create("Mic", floats.Length, 1, 8000, false);
            audioSource.clip.SetData(floats, 0);
            audioSource.Play();
        }
    }

    public BaseConnection GetConnection() {
        return conn;
    }

    void OnPacket(IPEndPoint remoteEndPoint, InPacket packet) {
        if (packet != null)
            Debug.Log("Packet " + packet.GetType() + " " + packet.GetLength());

        // A null endpoint or packet ends the session; when no world object exists, the stored host
        // and port are reset to the fallback server before quitting.
        if (remoteEndPoint == null || packet == null) {
            if (WorldObject.objects.Count == 0) {
                Props.Set("host", "srv.example");
                Props.Set("port", 20202);
            }
            StartCoroutine(Quit());
            return;
        }

        if (packet.GetType() == PacketType.init) { // INIT
            SpriteData.scale = packet.GetReader().ReadSingle();
            SpriteData.antialiasing = packet.GetReader().ReadByte() != 0;
            // Cached sprites were built with the old scale and filtering, so the whole cache is
            // dropped and reloaded on demand.
            Loader.Clear();
        }
        else if (packet.GetType() == PacketType.gui) { // GUI
            var split = packet.readString().Split('.');
            // A GUI packet carrying only a path passes type -1 and a null value to the node tree.
            if (packet.Available() == 0) {
                canvas.GetComponent<GUINode>().Set(split, 0, -1, null);
                return;
            }

            var type = packet.GetReader().ReadInt16();
            var obj = packet.readValue();
            Debug.Log("GUI " + string.Join('.', split) + " " + obj);
            canvas.GetComponent<GUINode>().Set(split, 0, type, obj);
        }
        else if (packet.GetType() == PacketType.clearCache) { // RESET
            Loader.Clear(packet.readString());
        }
        else if (packet.GetType() == PacketType.mic) {
            var reader = packet.GetReader();
            var floats = new float[packet.Available()];
            for (int i = 0; i < floats.Length; i++) {
                // Each remaining byte is a signed 8-bit sample scaled by about 1/127, so 127
                // becomes 1.0 and -64 about -0.504.
                floats[i] = ((sbyte)reader.ReadByte()) * 0.007874f;
            }
            micQueue.Enqueue(floats);
        }
        else if (packet.GetType() == PacketType.pref) { // PREF
            // Server preference updates are ignored during file playback; with no bytes left after
            // the key the value is null, which deletes the preference.
            if (Directory.Exists("packets"))
                return;
            var key = packet.readString();
            var stream = packet.GetReader().BaseStream;
            var value = stream.Position == stream.Length ? null : packet.readValue();
            Debug.Log("Update pref " + key + " " + value);
            PropsImpl.Set(key, value);
        }
        else if (packet.GetType() == PacketType.notification) { // MSG
            Notification.show(packet.readString(), packet.readString(), packet.GetReader().ReadInt32());
        }
        else if (packet.GetType() == PacketType.objectVolume) { // VOLUME
            // The volume is a percentage, so 80 becomes 0.8 on each world object's audio source.
            WorldObject.volume = packet.GetReader().ReadByte();
            foreach (var worldObject in WorldObject.objects) {
                var audioSource = worldObject.Value.GetComponentInChildren<AudioSource>();
                if (audioSource != null)
                    audioSource.volume = WorldObject.volume * 0.01f;
            }
        }
        else if (packet.GetType() == PacketType.key) { // KEY
            var str = packet.readString();
            Debug.Log("Key " + str);
            // The server names a key by its KeyCode text; the byte that follows adds it to the
            // watched set when non-zero and removes it when zero.
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode))) {
                if (keyCode.ToString().Equals(str)) {
                    if (packet.GetReader().ReadByte() != 0)
                        keys.Add(keyCode);
                    else
                        keys.Remove(keyCode);
                }
            }
        }
        else if (packet.GetType() == PacketType.reconnect) { // RECONNECT
            host = packet.readString();
            port = packet.GetReader().ReadInt16();
            Debug.Log("Reconnect " + host + " " + port);
            WorldObject.objects.Clear();
            keys.Clear();
            // Reloading the scene runs Start again, which connects to the host and port just
            // stored because port is no longer 0.
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }
        else if (packet.GetType() == PacketType.setObject) { // OBJECT
            WorldObject.Set(packet);
        }
        else if (packet.GetType() == PacketType.setCamera) { // CAMERA
            worldCamera.Set(packet);
        }
        else if (packet.GetType() == PacketType.url) { // URL
            var url = packet.readString();
            // Only absolute http or https URLs are opened.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Application.OpenURL(url);
            else
                Debug.LogError("Wrong url " + url);
        }
    }

    public IEnumerator Quit() {
        // The disconnect screen stays up for 2 s before the application exits.
        loadingScreen.Show("Disconnect");
        yield return new WaitForSeconds(2);
        Application.Quit();
    }

    public void ChangeGUI(string id, object value) {
        Debug.Log("ChangeGUI " + id + " " + value + " " + uiChangeLock);
        // While uiChangeLock is set, changes are dropped rather than queued.
        if (!uiChangeLock)
            uiChange[id] = value;
    }

    public void AddUIRebuild(RectTransform rect) {
        uiRebuild.Add(rect);
    }

    /// <summary>
    /// The key packet carries the KeyCode name, then 1 for a press or 0 for a release.
    /// </summary>
    public void Key(KeyCode key, bool isPress) {
        var packet = new OutPacket(PacketType.key);
        packet.writeString(key.ToString());
        packet.GetWriter().Write(isPress ? (byte)1 : (byte)0);
        Debug.Log("Send key " + key + " " + isPress);
        conn.Send(packet);
    }

    void SendUI() {
        foreach (var pair in uiChange) {
            var packet = new OutPacket(PacketType.gui);
            packet.writeString(pair.Key);
            // A null value sends only the id, matching the value-less GUI packets that OnPacket
            // accepts.
            if (pair.Value != null)
                packet.writeValue(pair.Value);
            conn.Send(packet);
        }
        uiChange.Clear();
        // The timestamp is reset on every flush, so the next periodic flush comes 0.25 s after the
        // last one, whatever triggered it.
        lastUI = Time.realtimeSinceStartup;
    }

    static bool IsInputFieldFocused() {
        foreach (var selectable in Selectable.allSelectablesArray) {
            if (selectable is InputField field && field.isFocused) {
                return true;
            }
        }

        return false;
    }
}
