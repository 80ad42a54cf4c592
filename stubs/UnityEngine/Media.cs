// A stand-in for the Unity engine, not Unity itself: textures, sprites, audio, the microphone and web
// requests. Images are decoded with StbImageSharp, audio is not decoded, HTTP is real.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using StbImageSharp;

namespace UnityEngine {

	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum SpriteMeshType { FullRect, Tight }

	public class TextAsset : Object {
		public byte[] bytes;
	}

	public class Material : Object {
	}

	public class Texture2D : Object {
		public int width, height;
		public FilterMode filterMode = FilterMode.Bilinear;
		public TextureWrapMode wrapMode;

		public Texture2D(int width, int height) { this.width = width; this.height = height; }

		// PNG or JPEG.
		public bool LoadImage(byte[] data) {
			try {
				// The image is decoded, but only its size is kept and no pixels are stored, unlike
				// Unity, which loads the pixel data into the texture.
				var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
				width = image.Width;
				height = image.Height;
				return true;
			} catch (Exception) {
				return false;
			}
		}
	}

	public class Sprite : Object {
		public Texture2D texture;
		public Rect rect;
		public Vector2 pivot;
		public float pixelsPerUnit;

		/// <summary>
		/// extrude and meshType are ignored here and no mesh is built, while Unity uses them to
		/// shape the sprite.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
			new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };

		public override string ToString() => $"{rect.width}x{rect.height}";
	}

	public class SpriteRenderer : Component {
		public Sprite sprite;
		public bool flipX;
		public int sortingOrder;
		public Color color = Color.white;
		public Material sharedMaterial;
		internal override string Describe() => $"sprite {sprite?.ToString() ?? "none"}{(flipX ? " flip" : "")} order {sortingOrder} alpha {color.a}";
	}

	public class AudioClip : Object {
		float[] data;
		internal byte[] bytes;
		public int samples => data.Length;
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length => frequency == 0 ? 0 : samples / (float)frequency;

		// A fetched clip keeps its name and bytes only: nothing decodes audio here.
		internal AudioClip(string name, float[] data, int channels, int frequency) {
			this.name = name;
			this.data = data;
			this.channels = channels;
			this.frequency = frequency;
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new AudioClip(name, new float[lengthSamples], channels, frequency);

		public bool SetData(float[] source, int offset) { Array.Copy(source, 0, data, offset, Math.Min(source.Length, data.Length - offset)); return true; }
		public bool GetData(float[] target, int offset) { Array.Copy(data, offset, target, 0, Math.Min(target.Length, data.Length - offset)); return true; }
	}

	public class AudioSource : Behaviour {
		public AudioClip clip;
		public float volume = 1;
		float playedAt = float.NegativeInfinity;

		public void Play() => playedAt = Time.realtimeSinceStartup;
		/// <summary>
		/// Playing only means that less than the clip's length has passed since Play, and nothing
		/// is heard, unlike Unity's real playback state. A fetched clip has frequency 0 and so
		/// length 0, and never counts as playing.
		/// </summary>
		public bool isPlaying => clip != null && Time.realtimeSinceStartup - playedAt < clip.length;
		internal override string Describe() => clip == null ? null : $"clip {clip.name} volume {volume}{(isPlaying ? " playing" : "")}";
	}

	// The device's stand-in records the 16-bit mono WAV file named by MICROPHONE (silence when unset),
	// as time passes at the clip's frequency.
	public static class Microphone {
		static AudioClip clip;
		static float startedAt;
		static bool recording;

		public static AudioClip Start(string device, bool loop, int lengthSec, int frequency) {
			clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
			var file = Environment.GetEnvironmentVariable("MICROPHONE");
			if (!string.IsNullOrEmpty(file)) {
				var wav = File.ReadAllBytes(file);
				int data = 12;
				while (System.Text.Encoding.ASCII.GetString(wav, data, 4) != "data") data += 8 + BitConverter.ToInt32(wav, data + 4);
				var samples = new float[Math.Min(clip.samples, BitConverter.ToInt32(wav, data + 4) / 2)];
				for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, data + 8 + i * 2) / 32768f;
				clip.SetData(samples, 0);
			}
			startedAt = Time.realtimeSinceStartup;
			recording = true;
			return clip;
		}

		/// <summary>
		/// The position stops at the clip's end and loop is ignored, where Unity wraps the position
		/// back to the start of a looping clip.
		/// </summary>
		public static int GetPosition(string device) => recording ? Math.Min(clip.samples, (int)((Time.realtimeSinceStartup - startedAt) * clip.frequency)) : 0;
		public static void End(string device) => recording = false;
	}

	public class AsyncOperation : YieldInstruction {
		internal Task task;
		public bool isDone => task.IsCompleted;
	}

	public class WWW : CustomYieldInstruction {
		readonly Networking.UnityWebRequest request;
		readonly AsyncOperation operation;

		public WWW(string url) {
			request = Networking.UnityWebRequest.Get(url);
			operation = request.SendWebRequest();
		}

		public override bool keepWaiting => !operation.isDone;
		public bool isDone => operation.isDone;
		public AudioClip GetAudioClip() => new AudioClip(Path.GetFileName(request.url), new float[0], 1, 0) { bytes = request.downloadHandler.data };
	}
}

namespace UnityEngine.Networking {

	public class DownloadHandler {
		public byte[] data;
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation {
	}

	// Real HTTP: responseCode is the status, or 0 when nothing answers.
	public class UnityWebRequest : IDisposable {
		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		public readonly string url;
		public long responseCode;
		public DownloadHandler downloadHandler = new DownloadHandler();

		public UnityWebRequest(string url) { this.url = url; }

		// A setting points a host at this machine, as a hosts file would: HOSTS="srv.example=127.0.0.1:8000".
		static string Route(string url) {
			var uri = new UriBuilder(url);
			foreach (var entry in (Environment.GetEnvironmentVariable("HOSTS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
				var pair = entry.Split('=');
				if (pair[0] == uri.Host) {
					var address = new Uri("http://" + pair[1]);
					uri.Host = address.Host;
					uri.Port = address.Port;
				}
			}
			return uri.Uri.ToString();
		}

		public static UnityWebRequest Get(string url) => new UnityWebRequest(url);
		public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Fetch() };

		async Task Fetch() {
			try {
				using var response = await http.GetAsync(Route(url));
				downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
				responseCode = (long)response.StatusCode;
			} catch (Exception) {
				responseCode = 0;
			}
		}

		// Releases the downloaded data.
		public void Dispose() { downloadHandler = null; }
	}

	public static class UnityWebRequestTexture {
		public static UnityWebRequest GetTexture(string url) => UnityWebRequest.Get(url);
	}

	public static class DownloadHandlerTexture {
		public static Texture2D GetContent(UnityWebRequest www) {
			var texture = new Texture2D(2, 2) { name = Path.GetFileName(www.url) };
			texture.LoadImage(www.downloadHandler.data);
			return texture;
		}
	}
}
