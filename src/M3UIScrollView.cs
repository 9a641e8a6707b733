using UnityEngine;

/// <summary>
/// A scroll view that does not move its panel: every drag, momentum and spring step is reported as a
/// delta in this object's space through onDragScroll, and the content (M3UIScrollEndless or
/// M3UIScrollObjects below it) moves itself. It follows a touch pressed on it or on anything below
/// it, along one axis (side). After each step an M3UIScrollEndless below it recycles its slots
/// against the panel's clip region.
/// </summary>
public class M3UIScrollView : MonoBehaviour
{
	public enum Side
	{
		Horizontal,
		Vertical
	}

	public delegate void OnDragNotification();
	public delegate void OnDragScrollNotification(Vector3 delta);

	public Side side = Side.Vertical;
	/// <summary>
	/// Share (in percent) of the last drag step that carries on as momentum after release.
	/// </summary>
	public float momentumAmount = 35f;
	/// <summary>
	/// Springs the content back inside the clip region on release and when momentum carries it out
	/// (not for an endless list, whose slots have no fixed bounds).
	/// </summary>
	public bool restrictWithinPanel = true;

	public OnDragScrollNotification onDragScroll;
	/// <summary>
	/// Raised when a touch that dragged the content is released.
	/// </summary>
	public OnDragNotification onDragFinished;

	Transform mTrans;
	UIPanel mPanel;
	M3UIScrollEndless mEndless;
	UICamera.MouseOrTouch mTouch;
	Vector2 mLastPos;
	bool mDragged;
	Vector3 mMomentum = Vector3.zero;

	public UIPanel panel
	{
		get
		{
			ForcePreAwake();
			return mPanel;
		}
	}

	/// <summary>
	/// The axis the content moves along: (1,0,0) or (0,1,0).
	/// </summary>
	public Vector3 scale
	{
		get { return side == Side.Horizontal ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f); }
	}

	/// <summary>
	/// The step the content moves by each frame after release; it dies away.
	/// </summary>
	public Vector3 currentMomentum
	{
		get { return mMomentum; }
		set { mMomentum = value; }
	}

	/// <summary>
	/// Finds the panel (here or above) and the endless list below; children call it before using
	/// the scroll view.
	/// </summary>
	public void ForcePreAwake()
	{
		if (mTrans == null)
		{
			mTrans = transform;
			mPanel = NGUITools.FindInParents<UIPanel>(gameObject);
		}
		mEndless = GetComponentInChildren<M3UIScrollEndless>(true);
	}

	void Awake()
	{
		ForcePreAwake();
	}

	/// <summary>
	/// Moves the content by delta along the axis at once, as a drag would.
	/// </summary>
	public void Scroll(float delta)
	{
		MoveRelative(scale * delta);
	}

	/// <summary>
	/// Reports one step to the content.
	/// </summary>
	public void MoveRelative(Vector3 delta)
	{
		if (onDragScroll != null)
			onDragScroll(delta);
		if (mEndless != null)
			mEndless.MoveDrag(panel.finalClipRegion);
	}

	/// <summary>
	/// Moves the content (the widgets below this object) back inside the clip region along the
	/// axis: content smaller than the region lines up with its top or left edge, larger content
	/// covers it. instant moves at once, otherwise a SpringScroll does.
	/// </summary>
	public void RestrictWithinBounds(bool instant)
	{
		UIPanel p = panel;
		if (p == null || p.clipping == UIPanel.Clipping.None)
			return;
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(mTrans, mTrans);
		Vector4 cr = p.finalClipRegion;
		Transform pt = p.cachedTransform;
		Vector3 areaMin = mTrans.InverseTransformPoint(pt.TransformPoint(new Vector3(cr.x - cr.z * 0.5f, cr.y - cr.w * 0.5f, 0f)));
		Vector3 areaMax = mTrans.InverseTransformPoint(pt.TransformPoint(new Vector3(cr.x + cr.z * 0.5f, cr.y + cr.w * 0.5f, 0f)));
		Vector3 offset = side == Side.Horizontal ?
			new Vector3(Constrain(b.min.x, b.max.x, areaMin.x, areaMax.x, true), 0f, 0f) :
			new Vector3(0f, Constrain(b.min.y, b.max.y, areaMin.y, areaMax.y, false), 0f);
		if (offset.sqrMagnitude < 0.0001f)
			return;
		mMomentum = Vector3.zero;
		if (instant)
			MoveRelative(offset);
		else
			SpringScroll.Begin(gameObject, offset, 13f, (int)side);
	}

	static float Constrain(float min, float max, float areaMin, float areaMax, bool startAtMin)
	{
		if (max - min <= areaMax - areaMin)
			return startAtMin ? areaMin - min : areaMax - max;
		if (min > areaMin)
			return areaMin - min;
		if (max < areaMax)
			return areaMax - max;
		return 0f;
	}

	void LateUpdate()
	{
		if (mTouch == null)
			FindTouch();
		if (mTouch == null)
		{
			if (mMomentum.sqrMagnitude < 0.01f)
			{
				mMomentum = Vector3.zero;
				return;
			}
			MoveRelative(mMomentum);
			if (restrictWithinPanel && mEndless == null)
				RestrictWithinBounds(false);
			mMomentum *= Mathf.Pow(0.5f, Time.unscaledDeltaTime * 10f);
			return;
		}
		if (!mTouch.pressStarted)
		{
			Release();
			return;
		}
		Vector3 step = Vector3.zero;
		if (mTouch.dragStarted && !UIDragDropItem.IsDragged(mTouch.dragged))
		{
			Camera cam = mTouch.pressedCam != null ? mTouch.pressedCam : UICamera.mainCamera;
			if (cam != null)
			{
				float z = cam.WorldToScreenPoint(mTrans.position).z;
				Vector3 a = mTrans.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(mLastPos.x, mLastPos.y, z)));
				Vector3 c = mTrans.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(mTouch.pos.x, mTouch.pos.y, z)));
				step = Vector3.Scale(c - a, scale);
			}
			mLastPos = mTouch.pos;
		}
		mMomentum = Vector3.Lerp(mMomentum, step * (momentumAmount * 0.01f), 0.67f);
		if (step.sqrMagnitude > 0f)
		{
			mDragged = true;
			MoveRelative(step);
		}
	}

	/// <summary>
	/// Takes up a touch pressed on this object or below it: momentum and springs stop.
	/// </summary>
	void FindTouch()
	{
		UICamera.MouseOrTouch t = Pressing(UICamera.GetTouch(-1));
		for (int i = 0; t == null && i < Input.touchCount; ++i)
			t = Pressing(UICamera.GetTouch(Input.GetTouch(i).fingerId));
		if (t == null)
			return;
		mTouch = t;
		mLastPos = t.pos;
		mDragged = false;
		mMomentum = Vector3.zero;
		SpringScroll sp = GetComponent<SpringScroll>();
		if (sp != null)
			sp.enabled = false;
	}

	UICamera.MouseOrTouch Pressing(UICamera.MouseOrTouch t)
	{
		if (t == null || !t.pressStarted || t.pressed == null)
			return null;
		return t.pressed.transform.IsChildOf(mTrans) ? t : null;
	}

	void Release()
	{
		mTouch = null;
		if (!mDragged)
			return;
		mDragged = false;
		if (restrictWithinPanel && mEndless == null)
			RestrictWithinBounds(false);
		if (onDragFinished != null)
			onDragFinished();
	}
}
