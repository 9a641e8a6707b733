using System.Collections.Generic;
using UnityEngine;
using LuaInterface;

/// <summary>
/// A drag-and-drop item for scripts. It rests at its station (a local position: where it lay when
/// first dragged, or the last SnapToStation). Drag start raises onDragDropStart(item), release
/// raises onDragDropRelease(item, surface under the touch); after the release handler the item
/// goes back to its station unless it is Staying (snapped with stay, or released with
/// StayWhenRelease). A staying item can be dragged again only with StayDragFree.
/// </summary>
public class DragDropItem : UIDragDropItem
{
	public UIEventListener.VoidDelegate onDragDropStart;
	public UIEventListener.ObjectDelegate onDragDropRelease;

	public bool StayWhenRelease = false;
	public bool StayDragFree = false;

	Vector3 mStation;
	bool mHasStation;
	Dictionary<string, LuaFunction> callbackFunc = new Dictionary<string, LuaFunction>(2);

	public bool Staying { get; private set; }

	/// <summary>
	/// The object's item, added on first use.
	/// </summary>
	public static DragDropItem GetScript(GameObject go)
	{
		DragDropItem item = GCOptimize.X_GetComponent<DragDropItem>(go);
		if (item == null)
			item = go.AddComponent<DragDropItem>();
		return item;
	}

	/// <summary>
	/// Keeps the function behind a handler so it is disposed when replaced or on destroy.
	/// </summary>
	public void SetScriptFunc(string k, LuaFunction func)
	{
		LuaFunction old;
		if (callbackFunc.TryGetValue(k, out old) && old != null && old != func)
			old.Dispose();
		callbackFunc[k] = func;
	}

	public LuaFunction GetScriptFunc(string k)
	{
		return callbackFunc.GetValueOrDefault(k);
	}

	/// <summary>
	/// Moves the item to pos (local), which becomes its station; stay keeps it Staying there.
	/// </summary>
	public void SnapToStation(Vector3 pos, bool stay)
	{
		mStation = pos;
		mHasStation = true;
		transform.localPosition = pos;
		Staying = stay;
	}

	/// <summary>
	/// Sends the item back to its station and ends Staying.
	/// </summary>
	public void RecycleStation()
	{
		Staying = false;
		if (mHasStation)
			transform.localPosition = mStation;
	}

	public override void StartDragging()
	{
		if (Staying && !StayDragFree)
			return;
		base.StartDragging();
	}

	protected override void OnDragDropStart()
	{
		if (!mHasStation)
		{
			mStation = transform.localPosition;
			mHasStation = true;
		}
		Staying = false;
		base.OnDragDropStart();
		if (onDragDropStart != null)
			onDragDropStart(gameObject);
	}

	protected override void OnDragDropRelease(GameObject surface)
	{
		base.OnDragDropRelease(surface);
		if (onDragDropRelease != null)
			onDragDropRelease(gameObject, surface);
		if (Staying)
			return;
		if (StayWhenRelease)
			Staying = true;
		else
			RecycleStation();
	}

	void OnDestroy()
	{
		onDragDropStart = null;
		onDragDropRelease = null;
		foreach (LuaFunction func in callbackFunc.Values)
		{
			if (func != null)
				func.Dispose();
		}
		callbackFunc.Clear();
	}
}
