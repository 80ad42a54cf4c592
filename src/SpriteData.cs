/*
 * Holds the sprites and named animations of one sprite sheet, built from a binary blob or from
 * numbered PNG files and data.txt in the folder above the data path. Each animation is a ushort
 * array whose first element is the frame duration in hundredths of a second, followed by the frame
 * bytes. GetSprite uses the elapsed time to pick a frame; bit 0x80 marks a flipped frame and the
 * low seven bits index the sprite.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class SpriteData {
    public static bool antialiasing = true;
    public static float scale = 100;

    private Sprite[] sprites;
    public bool hasFront;
    private Dictionary<string, ushort[]> animation = new Dictionary<string, ushort[]>();

    public SpriteData() {
        sprites = new Sprite[99];
        for (int i = 0; i < sprites.Length; i++) {
            // Loading stops at the first missing number, reading at most 99 files.
            string path = Application.dataPath + "/../" + i + ".png";
            if (!File.Exists(path))
                break;
            var bytes = File.ReadAllBytes(path);
            var texture = new Texture2D(2, 2);
            texture.LoadImage(bytes);
            sprites[i] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), scale);
        }
        var info = new FileInfo(Application.dataPath + "/../data.txt");
        using StreamReader reader = info.OpenText();
        string text;
        while ((text = reader.ReadLine()) != null) {
            // Each line is a name followed by the duration and then the frame numbers.
            string[] split = text.Split(' ');
            var frames = new ushort[split.Length - 1];
            for (int i = 1; i < split.Length; i++) {
                frames[i - 1] = ushort.Parse(split[i]);
            }
            animation[split[0]] = frames;
        }
        // An empty sheet gets an unnamed one-frame animation, so a player can always start
        // something.
        if (animation.Count == 0)
            animation[""] = new ushort[] { 10, 0 };
    }

    public SpriteData(byte[] data) {
        var reader = new BinaryReader(new MemoryStream(data, 0, data.Length));

        // The image length is three little-endian bytes, so 0x10 0x00 0x01 gives 16 + 65536 =
        // 65552.
        var imageLen = reader.ReadUInt16() | reader.ReadByte() << 16;
        byte[] bytes = reader.ReadBytes(imageLen);
        var texture = new Texture2D(2, 2);
        texture.filterMode = antialiasing ? FilterMode.Bilinear : FilterMode.Point;
        texture.LoadImage(bytes);
        texture.wrapMode = TextureWrapMode.Clamp;

        uint spriteLen = reader.ReadByte();
        // The top two bits of the count byte pick pixels per unit (below 64 the shared scale,
        // below 192 16, otherwise 128) and the low six bits give the count, so 0x45 means 16 and 5
        // sprites.
        float pixelsPerUnit = spriteLen < 64 ? scale : spriteLen < 192 ? 16 : 128;
        spriteLen &= 0x3f;
        sprites = new Sprite[spriteLen];
        for (int i = 0; i < spriteLen; i++) {
            ushort x = reader.ReadUInt16();
            ushort y = reader.ReadUInt16();
            ushort w = reader.ReadUInt16();
            ushort h = reader.ReadUInt16();
            short offX = reader.ReadInt16();
            short offY = reader.ReadInt16();
            // Rectangles are measured from the top edge while texture coordinates start at the
            // bottom, so y is flipped; the pivot comes from the offsets relative to the sprite
            // size.
            sprites[i] = Sprite.Create(texture, new Rect(x, texture.height - y - h, w, h), new Vector2(-offX / (float)w, 1 + offY / (float)h), pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }

        int animationCount = reader.ReadByte();
        for (int i = 0; i < animationCount; i++) {
            int nameLen = reader.ReadByte();
            var name = Encoding.UTF8.GetString(reader.ReadBytes(nameLen));
            // An animation whose name contains "Front" marks the whole sheet as holding
            // directional frames.
            hasFront |= name.Contains("Front");
            ushort duration = reader.ReadByte();
            var frames = new ushort[reader.ReadByte() + 1];
            frames[0] = duration;
            for (int j = 1; j < frames.Length; j++) {
                frames[j] = reader.ReadByte();
            }
            animation[name] = frames;
        }
        if (animation.Count == 0)
            animation[""] = new ushort[] { 10, 0 };
    }

    public string[] GetAnimations() {
        string[] list = new string[animation.Count];
        int i = 0;
        foreach (var pair in animation) {
            list[i] = pair.Key;
            i++;
        }
        return list;
    }

    public ushort[] GetAnimation(string name) {
        return animation[name];
    }

    public bool HasAnimation(string name) {
        return animation.ContainsKey(name);
    }

    public Sprite GetSprite(ushort[] animation, float time, out bool flip) {
        // For {10, 3, 4, 5} at 0.25 s: 25 / 10 = 2 and 2 % 3 = 2, so element 3 is used, giving
        // frame 5.
        var frame = animation[1 + (int)(time * 100 / animation[0]) % (animation.Length - 1)];
        flip = frame >= 128;
        return sprites[frame & 0x7f];
    }

    public Sprite GetSprite(int i) {
        return sprites[i];
    }
}
