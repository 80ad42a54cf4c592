/// <summary>
/// A click steps the first Number under the same parent by delta, and a one-second hold steps it by
/// delta × 1000.
/// </summary>
public class NumberButton : ButtonNode {

	public int delta;

	public override void OnClick() {
		transform.parent.GetComponentInChildren<Number>().Change(delta);
	}

	public override void OnHold() {
		transform.parent.GetComponentInChildren<Number>().Change(delta * 1000);
	}
	
}
