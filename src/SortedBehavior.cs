using UnityEngine;

/// <summary>
/// Keeps the renderers on this object (and below it with includedChildren), such as particles, drawn
/// just in front of an NGUI widget: their render queue becomes the widget's plus adjust, or fixedRQ
/// when it is above 0, and they move to particleLayer (the widget's layer when it is negative) so
/// the UI camera sees them. Applied whenever the result changes, and every LateUpdate with
/// adjustWhenLateUpdate (for renderers added later).
/// </summary>
public class SortedBehavior : MonoBehaviour
{
	/// <summary>
	/// NGUI's first panel render queue; panels and their widgets follow in depth order.
	/// </summary>
	const int PanelRenderQueue = 3000;

	public UIWidget widgetInFrontOrder;
	public int adjust = 1;
	public bool adjustWhenLateUpdate = false;
	public int fixedRQ = 0;
	public int particleLayer = -1;
	public bool includedChildren = false;

	int mQueue = -1;
	int mLayer = -1;

	public int renderQueue
	{
		get
		{
			if (fixedRQ > 0)
				return fixedRQ;
			int widgetQueue = widgetInFrontOrder != null ? PanelRenderQueue + widgetInFrontOrder.raycastDepth : PanelRenderQueue;
			return widgetQueue + adjust;
		}
	}

	void LateUpdate()
	{
		int queue = renderQueue;
		int layer = particleLayer >= 0 ? particleLayer : (widgetInFrontOrder != null ? widgetInFrontOrder.gameObject.layer : gameObject.layer);
		if (!adjustWhenLateUpdate && queue == mQueue && layer == mLayer)
			return;
		mQueue = queue;
		mLayer = layer;
		Renderer[] renderers = includedChildren ? GetComponentsInChildren<Renderer>(true) : GetComponents<Renderer>();
		foreach (Renderer r in renderers)
		{
			r.material.renderQueue = queue;
			r.gameObject.layer = layer;
		}
	}
}
