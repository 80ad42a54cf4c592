/*
 * Turns pointer events into GUI events: a press released within a second reports ".ok", a press
 * held a full second reports ".long", and leaving the node cancels the press. A node named "Mic"
 * records from press to release instead, for at most about five seconds, and sends the audio as a
 * mic packet.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonNode : TextNode, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerExitHandler {

	protected bool isPressed;
	protected float pressTime;

	void Update() {
		if (isPressed) {
			pressTime += Time.deltaTime;
			// A one-second hold fires OnHold once, and clearing isPressed makes the click that
			// follows skip OnClick.
			if (pressTime >= 1) {
				OnHold();
				isPressed = false;
			}
		}
	}

	public void OnPointerDown(PointerEventData data) {
		if (name.Equals("Mic")) {
			StartCoroutine(Record());
		} else {
			isPressed = true;
			pressTime = 0;
		}
	}

	public void OnPointerUp(PointerEventData data) {
	}

	public void OnPointerClick(PointerEventData data) {
		if (!name.Equals("Mic")) {
		if (isPressed) OnClick();
		}
		OnRelease();
		pressTime = 0;
	}

	public void OnPointerExit(PointerEventData data) {
		OnRelease();
	}

	public virtual void OnClick() {
		Main.instance.ChangeGUI(GetId() + ".ok", null);
	}

	public virtual void OnHold() {
		Main.instance.ChangeGUI(GetId() + ".long", null);
	}

	System.Collections.IEnumerator Record() {
		// Records from the default device, without looping, for 5 s at 8000 Hz; OnRelease finds
		// the recording through this AudioSource.
		gameObject.AddComponent<AudioSource>().clip = Microphone.Start(null, false, 5, 8000);
		yield return new WaitForSeconds(5.2f);
		OnRelease();
	}

	void OnRelease() {
		AudioSource source = GetComponent<AudioSource>();
		if (source != null) {
			int position = Microphone.GetPosition(null);
			Microphone.End(null);
			Debug.Log($"Recorded {position} {source.clip.samples} {source.clip.channels}");
			float[] data = new float[position];
			source.clip.GetData(data, 0);
			OutPacket packet = new OutPacket(PacketType.mic);
			System.IO.BinaryWriter writer = packet.GetWriter();
			for (int i = 0; i < data.Length; i++) {
				// Each float sample in -1..1 becomes a signed byte; for example, 0.5 gives 63.
				writer.Write((sbyte)(data[i] * 127));
			}
			Main.instance.GetConnection().Send(packet);
			// With the source gone, later OnRelease calls send nothing, including the one after
			// the 5.2 s wait.
			Destroy(source.clip);
			Destroy(source);
		}
		isPressed = false;
	}

}
