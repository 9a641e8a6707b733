/*
 * Exposes GameObject and Transform operations to Lua as callbacks registered on the GameObject
 * class. Each callback reads its arguments from numbered Lua stack slots through LuaRgsHelper or
 * LuaScriptMgr, acts on the object, and returns how many values it pushed back. Slot 1 always
 * holds the target object, and property setters read their new value from slot 3. The tween
 * callbacks share one convention: they key DOTween tweens on the target, kill any tween already
 * running on it, parse an ease name, then start a new tween. Register must run before Lua can call
 * any of these by name.
 */
using UnityEngine;
using System;
using LuaInterface;
using DG.Tweening;
using static LuaToAddonMgr;
using DG.Tweening.NGUI;
using NGUI.ToLua;

public class LuaToGameObject
{
	/// <summary>
	/// Moves the transform back and forth between its current local position and that position plus
	/// the slot 2 offset, using a Yoyo loop. Tweens already targeting this transform are killed
	/// first without being completed, so the swing always starts from wherever the object stands
	/// now.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_TweenNGUISwing(System.IntPtr L)
	{
	    Transform GO_self = LuaRgsHelper.GetTransform(1);
        if (GO_self != null)
		{
			    DOTween.Kill(GO_self, false);
                Vector3 targetPos = GO_self.localPosition;
                targetPos += LuaScriptMgr.GetVector3(L, 2);
                // z is forced to 0 rather than offset. A localPosition of (10,20,5) with offset
                // (0,8,0) gives the target (10,28,0).
                targetPos.z = 0;
			    float duration = LuaRgsHelper.Get<System.Single>(3);
			    string easeType = "Linear";
			    if (LuaRgsHelper.IsType(4, typeof(string))) {
				    easeType = LuaRgsHelper.Get<System.String>(4);
			    }
                // -1 is DOTween's value for infinite loops, so by default the swing never ends on
                // its own.
                int loops = -1;
                if (LuaRgsHelper.IsType(5, typeof(int)))
                {
                    loops = LuaRgsHelper.Get<int>(5);
                }

                // The parse ignores case, so "linear" and "Linear" both work. A name that is not
                // an Ease member makes Enum.Parse throw.
                Ease ease = (Ease)Enum.Parse(typeof(Ease), easeType, true);
			    Tweener tweener = GO_self.DOLocalMove(targetPos, duration, true);
                // Auto-kill is on only for a finite loop count. An infinite swing stays alive
                // until something kills it by this transform.
                tweener.SetTarget(GO_self).SetAutoKill(loops > 0);
			    tweener.SetEase(ease);
			    tweener.SetLoops (loops,LoopType.Yoyo);
                tweener.PlayForward();
            }
		return 0;
	}

    /// <summary>
    /// Tweens to the absolute local position given in slot 2, unlike the swing, which adds an
    /// offset. When slot 5 is true, speedBased makes DOTween read the slot 3 value as units per
    /// second instead of seconds.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int GO_TweenPosition(System.IntPtr L)
    {
        Transform GO_self = LuaRgsHelper.GetTransform(1);
        if (GO_self != null)
        {
            DOTween.Kill(GO_self, false);
            Vector3 targetLocalPos = LuaScriptMgr.GetVector3(L, 2);
            float duration = LuaRgsHelper.Get<System.Single>(3);
            string easeType = "Linear";
            if (LuaRgsHelper.IsType(4, typeof(string)))
            {
                easeType = LuaRgsHelper.Get<System.String>(4);
            }
            bool speedBased = false;
            if (LuaRgsHelper.IsType(5, typeof(bool)))
            {
                speedBased = LuaRgsHelper.Get<System.Boolean>(5);
            }
            Ease ease = (Ease)Enum.Parse(typeof(Ease), easeType, true);
            Tweener tweener = GO_self.DOLocalMove(targetLocalPos, duration, true);
            tweener.SetTarget(GO_self).SetAutoKill(true);
            tweener.SetEase(ease).SetSpeedBased(speedBased);
            tweener.PlayForward();
        }
        return 0;
    }

    /// <summary>
    /// Sets the UIPanel alpha to the slot 2 value at once, then fades it to the slot 3 value over
    /// slot 4 seconds. The tween is keyed on the GameObject rather than its Transform, so
    /// GO_TweenNGUIKill, which kills by Transform, does not reach it. Without a UIPanel only the
    /// kill step happens.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int GO_TweenNGUIFade(System.IntPtr L) {
        GameObject GO_self = LuaRgsHelper.GetGameObject(1);
        if (GO_self != null) {
            DOTween.Kill(GO_self, false);
            UIPanel panelFade = GO_self.X_GetComponent<UIPanel>();
            if (panelFade != null) {
                panelFade.alpha = LuaRgsHelper.Get<System.Single>(2);
                float endvalue = LuaRgsHelper.Get<System.Single>(3);
                float duration = LuaRgsHelper.Get<System.Single>(4);
                string easeType = "InOutBack";
                if (LuaRgsHelper.IsType(5, typeof(string))) {
                    easeType = LuaRgsHelper.Get<System.String>(5);
                }
                Ease ease = (Ease)Enum.Parse(typeof(Ease), easeType, true);
                Tweener tweener = panelFade.DOPanelFade(endvalue, duration);
                tweener.SetTarget(GO_self).SetAutoKill(true);
                tweener.SetEase(ease);
                tweener.PlayForward();
            }
        }
        return 0;
    }

	/// <summary>
	/// Snaps the scale to the slot 2 vector, then tweens it to the slot 3 vector.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_TweenNGUIScale(System.IntPtr L)
	{
	    Transform GO_self = LuaRgsHelper.GetTransform(1);
        if (GO_self != null)
		{
            DOTween.Kill(GO_self, false);
            // A running NGUI TweenScale on the same object would also write localScale, so it is
            // disabled before the DOTween scale starts.
            TweenScale scale = GO_self.X_GetComponent<TweenScale>();
            if (scale != null) {
                scale.enabled = false;
            }

            GO_self.localScale = LuaScriptMgr.GetVector3(L, 2);
            Vector3 endvalue = LuaScriptMgr.GetVector3(L, 3);
            float duration = LuaRgsHelper.Get<System.Single>(4);
			string easeType = "InOutBack";
			if (LuaRgsHelper.IsType(5, typeof(string))) {
				easeType = LuaRgsHelper.Get<System.String>(5);
			}
			Ease ease = (Ease)Enum.Parse(typeof(Ease), easeType, true);
			Tweener tweener = GO_self.DOScale(endvalue, duration);
            tweener.SetTarget(GO_self).SetAutoKill(true);
            // Once the scale finishes, the end scale is written into UIButtonScale.mScale, so that
            // component works from the new scale rather than the old one.
            tweener.SetEase(ease).OnComplete(
                delegate {
                    UIButtonScale btnScale = GO_self.X_GetComponent<UIButtonScale>();
                    if (btnScale != null) {
                        btnScale.mScale = endvalue;
                    }
            });
            tweener.PlayForward();
        }
		return 0;
	}

    /// <summary>
    /// Kills every tween keyed on this transform. With true in slot 2, DOTween jumps each tween to
    /// its end state before killing it. Otherwise the object stays wherever the tween left it.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int GO_TweenNGUIKill(System.IntPtr L)
    {
        Transform GO_self = LuaRgsHelper.GetTransform(1);
        if (GO_self != null)
        {
            bool complete = false;
            if (LuaRgsHelper.IsType(2, typeof(bool)))
            {
                complete = LuaRgsHelper.Get<bool>(2);
            }
            DOTween.Kill(GO_self, complete);
        }

        return 0;
    }

    /// <summary>
    /// 晃动  TweenNGUITwist(go, 10, 4, 0.18f, 0.06f)
    /// </summary>
    /// <param name="L"></param>
    /// <returns></returns>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int GO_TweenNGUITwist(System.IntPtr L)
    {
        Transform GO_self = LuaRgsHelper.GetTransform(1);
        if (GO_self != null)
        {
            // Passing true completes any running tween first, so a twist that interrupts another
            // one starts from that tween's end state.
            DOTween.Kill(GO_self, true);
            float strength = LuaRgsHelper.Get<float>(2);
            int vibrato = 2; 
            if (LuaRgsHelper.IsType(3, typeof(int)))
            {
                vibrato = LuaRgsHelper.Get<int>(3);
            }
            float duration = 0.18f; 
            if (LuaRgsHelper.IsType(4, typeof(float)))
            {
                duration = LuaRgsHelper.Get<float>(4);
            }
            float interval = 0.06f; 
            if (LuaRgsHelper.IsType(5, typeof(float)))
            {
                interval = LuaRgsHelper.Get<float>(5);
            }
           
            // Only z carries the strength, so the punch rotates in the 2D plane, in degrees.
            Vector3 punch = new Vector3(0, 0, strength);
            // Two punches with a pause after each. The defaults give 0.18 + 0.06 + 0.18 + 0.06 =
            // 0.48 seconds in total.
            Sequence twist = DOTween.Sequence().SetTarget(GO_self).SetAutoKill(true);
            
            twist.Append(GO_self.DOPunchRotation(punch, duration, vibrato, 1));    
            twist.AppendInterval(interval);
            twist.Append(GO_self.DOPunchRotation(punch, duration, vibrato, 1));    
            twist.AppendInterval(interval);
            // The punches can leave a small leftover angle, so the final callback resets the local
            // rotation to identity.
            twist.AppendCallback(()=>
                {
        			    GO_self.localRotation = Quaternion.identity;
                }
                );
            // With update set to independent, the twist keeps running when Time.timeScale is 0 or
            // scaled.
            twist.SetUpdate(true);
            twist.PlayForward();
        }
        return 0;
    }

	/// <summary>
	/// Binds each callback to the name Lua uses. Several names map to methods in other classes. In
	/// PropertyX, a null getter or setter leaves that side of the property out, so GO_self and
	/// GO_childCount are read-only and GO_onUpdate is write-only.
	/// </summary>
	public static void Register(IntPtr L)
	{
		// The empty using block still creates and disposes the registration for UnityEngine.Object
		// before GameObject names it as its base type.
		using (LuaRgsHelper.RgsObject rgsobj = LuaRgsHelper.RgsClass<UnityEngine.Object, object>("UnityEngine.Object")){}

		using (LuaRgsHelper.RgsObject rgsobj = LuaRgsHelper.RgsClass<GameObject, UnityEngine.Object>("UnityEngine.GameObject"))
		{
			LuaRgsHelper.FunctionX("GO_GetComponent", GO_GetComponent);
			LuaRgsHelper.FunctionX("GO_EnableComponent", GO_EnableComponent);
			LuaRgsHelper.FunctionX("GO_DeleteComponent", GO_DeleteComponent);
			LuaRgsHelper.FunctionX("GO_Find", GO_Find);
			LuaRgsHelper.FunctionX("GO_DestroySelf", GO_DestroySelf);
			LuaRgsHelper.FunctionX("GO_GetChild", GO_GetChild);
			LuaRgsHelper.FunctionX("GO_AddChild", GO_AddChild);
			LuaRgsHelper.FunctionX("GO_DestroyChild", GO_DestroyChild);
			LuaRgsHelper.FunctionX("GO_SetPosition", GO_SetPosition);
			LuaRgsHelper.FunctionX("GO_GetPosition", GO_GetPosition);
			LuaRgsHelper.FunctionX("GO_SetScale", GO_SetScale);
			LuaRgsHelper.FunctionX("GO_GetScale", GO_GetScale);
			LuaRgsHelper.FunctionX("GO_RotateDegree", GO_RotateDegree);
			LuaRgsHelper.FunctionX("GO_TweenRotate2D", GO_TweenRotate2D);
			LuaRgsHelper.FunctionX("GO_SetScript", LuaToScriptObject.SetScript);
			LuaRgsHelper.FunctionX("GO_RemoveScript", LuaToScriptObject.RemoveScript);
			LuaRgsHelper.FunctionX("GO_ShakePosition", LuaToScriptObject.ShakePosition);
			LuaRgsHelper.FunctionX("GO_SetSortedBehavior", GO_SetSortedBehavior);
			LuaRgsHelper.FunctionX("GO_GetNGUILazyTexture", GetNGUILazyTexture);
			LuaRgsHelper.FunctionX("GO_GetFontString", NGUI.ToLua.LuaToFontString.GetFontString);
			LuaRgsHelper.FunctionX("GO_GetNGUITexture", NGUI.ToLua.LuaToTexture.GetTexture);
			LuaRgsHelper.FunctionX("GO_GetNGUISlider", NGUI.ToLua.LuaToSlider.GetSlider);
			LuaRgsHelper.FunctionX("GO_NGUIClickEnable", NGUI.ToLua.LuaToInteractable.Enable);
			LuaRgsHelper.FunctionX("GO_NGUIClickDisable", NGUI.ToLua.LuaToInteractable.Disable);
			LuaRgsHelper.FunctionX("GO_SetNGUIGrayscale", NGUI.ToLua.LuaToNGUILazyTexture.SetNGUIGrayscale);
			LuaRgsHelper.FunctionX("GO_WorldPointToLocal", GO_WorldPointToLocal);
			LuaRgsHelper.FunctionX("GO_PlayAnimation", GO_PlayAnimation);
			LuaRgsHelper.FunctionX("Animator_Play", Animator_Play);
			LuaRgsHelper.FunctionX("Animator_Stop", Animator_Stop);
			LuaRgsHelper.FunctionX("Animator_PlayByParam", Animator_PlayByParam);
			LuaRgsHelper.FunctionX("Animator_GetCurrentStateLength", Animator_GetCurrentStateLength);
			LuaRgsHelper.FunctionX("GO_TweenPosition", GO_TweenPosition);
			LuaRgsHelper.FunctionX("GO_TweenNGUIScale", GO_TweenNGUIScale);
			LuaRgsHelper.FunctionX("GO_TweenNGUISwing", GO_TweenNGUISwing);
			LuaRgsHelper.FunctionX("GO_TweenNGUIFade", GO_TweenNGUIFade);
			LuaRgsHelper.FunctionX("GO_TweenNGUITwist", GO_TweenNGUITwist);
			LuaRgsHelper.FunctionX("GO_TweenNGUIKill", GO_TweenNGUIKill);

			LuaRgsHelper.PropertyX("GO_self", get_GO_self, null);
			LuaRgsHelper.PropertyX("GO_active", get_GO_active, set_GO_active);
			LuaRgsHelper.PropertyX("GO_depth", get_GO_depth, set_GO_depth);
			LuaRgsHelper.PropertyX("GO_parent", get_GO_parent, set_GO_parent);
			LuaRgsHelper.PropertyX("GO_childCount", get_GO_childCount, null);
			// The Lua property GO_index is backed by the gameId accessors.
			LuaRgsHelper.PropertyX("GO_index", get_GO_gameId, set_GO_gameId);
			LuaRgsHelper.PropertyX("GO_worldPoint", get_GO_worldPoint, set_GO_worldPoint);
			LuaRgsHelper.PropertyX("GO_onUpdate", null, set_GO_onUpdate);
        }

		Weak.AddTypeInfo<Weak.TypeInfo_Weak>(typeof(UnityEngine.Object));
	}
	
	/// <summary>
	/// Reads the world-space position, unlike GO_GetPosition, which returns local coordinates.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_GO_worldPoint(IntPtr L)
	{
		Transform GO_self = LuaRgsHelper.GetTransform(1);
		LuaScriptMgr.Push(L, GO_self.position);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_GO_worldPoint(IntPtr L)
	{
		Transform GO_self = LuaRgsHelper.GetTransform(1);
		GO_self.position = LuaScriptMgr.GetVector3(L, 3);
		return 0;
	}

    /// <summary>
    /// 设置每帧可监听
    /// </summary>
    /// <param name="L"></param>
    /// <returns></returns>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int set_GO_onUpdate(IntPtr L)
    {
        // The UpdateComponent returned by CheckArg holds at most one Lua function. Any previous
        // function is disposed and cleared first, so a nil value in slot 3 simply removes the
        // callback.
        GameObject GO_self = LuaRgsHelper.Get<GameObject>(1);
        LuaFunction value = LuaRgsHelper.Get<LuaFunction>(3);
        GameMod.UpdateComponent luaBehaviour = GameMod.UpdateComponent.CheckArg(GO_self);
        if (luaBehaviour.fnUpdate != null)
        {
            luaBehaviour.fnUpdate.Dispose();
            luaBehaviour.fnUpdate = null;
        }
        if (value != null)
        {
            luaBehaviour.fnUpdate = value;
        }

        return 0;
    }

    /// <summary>
    /// With a non-empty path in slot pathSlot, looks the component up on that child. An empty path
    /// logs an error and falls back to the object itself. Without the argument, self is used.
    /// </summary>
    static T GetComponent<T>(GameObject GO_self, int pathSlot)
	{
		GameObject self = GO_self;
		if (LuaRgsHelper.IsArg(pathSlot))
		{
			string childPath = LuaRgsHelper.Get<string>(pathSlot);
			if (childPath != null && childPath.Length > 0)
			{
				// Transform.Find searches below this object only and accepts "/"-separated paths.
				// A missing child gives default(T), which is null for component types.
				Transform child = GO_self.transform.Find(childPath);
				if (child == null) return default(T);
				self = child.gameObject;
			} else {
				FWDebugUtil.LogError("bad arg {0}, need child name.",pathSlot);
			}
		}

		return self.GetComponent<T>();
	}

	/// <summary>
	/// Rotates around z by slot 2 degrees on top of the current local rotation, so two calls with
	/// 30 leave the object turned 60 degrees.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_RotateDegree(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		float alpha = LuaRgsHelper.Get<float>(2);
		
		Transform tm = GO_self.transform;
		tm.localRotation = tm.localRotation * Quaternion.Euler(0, 0, alpha);
		return 0;
	}
	
	
	/// <summary>
	/// Converts a world point into coordinates relative to this object, with each component rounded
	/// up to an integer. Slot 3 selects the mode and defaults to 0.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_WorldPointToLocal(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		Transform tn = GO_self.transform;
		
		Vector3 srcWorldPoint = LuaScriptMgr.GetVector3(L, 2);
		int parentwidgetType = 0;
		if(LuaRgsHelper.IsType<int>(3)) {
			parentwidgetType = LuaRgsHelper.Get<int>(3);
		}
		
		Vector3 localPoint = tn.localPosition;
		// Mode 1 builds a matrix from the world position alone, so rotation and scale are ignored.
		// With the object at (100,50,0), the point (130,40,0) gives (30,-10,0).
		if (parentwidgetType == 1) {//world
			Matrix4x4 matrix = new Matrix4x4();
			matrix.SetTRS(tn.position, Quaternion.identity, Vector3.one);
			localPoint = matrix.inverse.MultiplyPoint(srcWorldPoint);
		}else {
			// Every other mode uses the full inverse transform, so rotation and scale of the
			// object and its parents change the result.
			localPoint = tn.InverseTransformPoint(srcWorldPoint);
		}
		
		// CeilToInt rounds toward positive infinity, so (3.2, -1.7, 0) becomes (4, -1, 0).
		localPoint.x = Mathf.CeilToInt(localPoint.x);
		localPoint.y = Mathf.CeilToInt(localPoint.y);
		localPoint.z = Mathf.CeilToInt(localPoint.z);
		
		LuaScriptMgr.Push(L, localPoint);
		return 1;
	}
	
	/// <summary>
	/// Child indices are zero-based Transform.GetChild indices. An index outside 0 to childCount-1
	/// is ignored without any error.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_DestroyChild(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		int child_index = LuaRgsHelper.Get<int>(2);
		
		Transform transform_self = GO_self.transform;
		if(child_index >= 0 && child_index < transform_self.childCount) {
			GameObject child = transform_self.GetChild(child_index).gameObject;
			child.GreenRecycle();
		}
		return 0;
	}
	
	/// <summary>
	/// Creates a child from the prefab name through SpawnGameObject and returns it. When the spawn
	/// gives null, a Lua error is raised with the message shown.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_AddChild(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		string prefabName = LuaRgsHelper.Get<string>(2);
		
		GameObject child = GO_self.SpawnGameObject(prefabName);
		if (child == null) {
			LuaDLL.luaL_error(L, "invalid arguments to method: GO_AddChild");
			LuaRgsHelper.PutNil();
			return 1;
		}
		LuaRgsHelper.Put<GameObject>(child);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_GO_parent(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		Transform parentTransform = GO_self.transform.parent;
		// Root objects have no parent transform and yield nil.
		if (parentTransform == null) {
			LuaRgsHelper.PutNil();
		}else {
			LuaRgsHelper.Put<GameObject>(parentTransform.gameObject);
		}
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_GO_parent(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		GameObject parentObject = LuaRgsHelper.Get<GameObject>(3);
		// Unity's bool conversion is false both for nil and for a destroyed object, and either
		// case detaches to the root. Assigning transform.parent keeps the world position.
		GO_self.transform.parent = parentObject?parentObject.transform:null;
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_GO_childCount(IntPtr L)
    {
		// Counts direct children only, not deeper descendants.
		Transform tf_self = LuaRgsHelper.GetTransform(1);
		LuaRgsHelper.Put<int>(tf_self.childCount);
		return 1;
	}

	/// <summary>
	/// The Lua depth value is stored as the z of the BoxCollider center, and x and y are kept.
	/// Without a BoxCollider the value is dropped.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int set_GO_depth(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		
		BoxCollider box = GO_self.X_GetComponent<BoxCollider>();
		if (box != null) {
			float depth = LuaRgsHelper.Get<float>(3);
			box.center = new Vector3(box.center.x, box.center.y, depth);
		}
		
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int get_GO_depth(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);

		BoxCollider box = GO_self.X_GetComponent<BoxCollider>();
		// With no BoxCollider nothing is pushed and 0 is returned, which Lua reads as nil.
		if (box != null) {
			LuaRgsHelper.Put<float>(box.center.z);
			return 1;
		}
		return 0;
	}
	
	/// <summary>
	/// Both gameId accessors go through GameIndexComponent.CheckArg, and the value is written from
	/// slot 3.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int set_GO_gameId(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		GameMod.GameIndexComponent indexComponent = GameMod.GameIndexComponent.CheckArg(GO_self);
		indexComponent.gameId = LuaRgsHelper.Get<int>(3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int get_GO_gameId(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		GameMod.GameIndexComponent indexComponent = GameMod.GameIndexComponent.CheckArg(GO_self);
		LuaRgsHelper.Put<int>(indexComponent.gameId);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GetNGUILazyTexture(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		
		GameObject child = GO_self;
		
		// Slot 2 may be a child path or a child index. Any other type, including nil, uses the
		// object itself. A path that is not found, or an index out of range, returns nil.
		switch (LuaDLL.lua_type(L, 2))
		{
		case LuaTypes.LUA_TSTRING:
			{
				string childPath = LuaDLL.lua_tostring(L, 2);
				Transform childTr = GO_self.transform.Find(childPath);
				if (childTr==null) {
					LuaRgsHelper.PutNil();
					return 1;
				}
				child = childTr.gameObject;
				break;
			}
		case LuaTypes.LUA_TNUMBER:
			{
				int child_index = (int)LuaDLL.lua_tonumber(L, 2);
				Transform transform_self = GO_self.transform;
				if(child_index < 0 || child_index >= transform_self.childCount) {
					LuaRgsHelper.PutNil();
					return 1;
				}
				child = transform_self.GetChild(child_index).gameObject;
				break;
			}
		}

		// Pushes whatever X_GetComponent returns for the chosen object, which can be a null
		// component.
		LuaRgsHelper.Put<NGUILazyTexture>(child.X_GetComponent<NGUILazyTexture>());
		return 1;
	}

	/// <summary>
	/// Slot 2 holds the component Type. Slot 3 picks the object the same way as in
	/// GetNGUILazyTexture: a child path, a child index, or the object itself for any other type.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_GetComponent(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		Type type = LuaRgsHelper.Get<Type>(2);
		
		GameObject child = GO_self;
		
		switch (LuaDLL.lua_type(L, 3))
		{
		case LuaTypes.LUA_TSTRING:
			{
				string childPath = LuaDLL.lua_tostring(L, 3);
				Transform childTr = GO_self.transform.Find(childPath);
				if (childTr==null) {
					LuaRgsHelper.PutNil();
					return 1;
				}
				child = childTr.gameObject;
				break;
			}
		case LuaTypes.LUA_TNUMBER:
			{
				// A fractional index is truncated by the int cast, so 1.9 selects child 1.
				int child_index = (int)LuaDLL.lua_tonumber(L, 3);
				Transform transform_self = GO_self.transform;
				if(child_index < 0 || child_index >= transform_self.childCount) {
					LuaRgsHelper.PutNil();
					return 1;
				}
				child = transform_self.GetChild(child_index).gameObject;
				break;
			}
		}

		LuaRgsHelper.Put<Component>(child.X_GetComponent(type));
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_EnableComponent(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		Type type = LuaRgsHelper.Get<Type>(2);
		
		Component compo = GO_self.GetComponent(type);
		if (compo == null) {
			return 0;
		}
		
		// Only Behaviour subclasses get the slot 3 flag. A Collider or Renderer has its own
		// enabled flag but is not a Behaviour, so it is left unchanged.
		Behaviour behaviour = compo as Behaviour;
		if (behaviour == null) {
			return 0;
		}
		
		behaviour.enabled = LuaRgsHelper.Get<bool>(3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_DeleteComponent(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		Type type = LuaRgsHelper.Get<Type>(2);
		bool immediate =  LuaRgsHelper.Get<bool>(3);
		Component compo = GO_self.X_GetComponent(type);
		
		if (compo==null) {
			return 0;
		}
		
		// Destroy takes effect later in the frame, so the component is still found until then.
		// DestroyImmediate removes it at once.
		if (!immediate)
		{
			GameObject.Destroy(compo);
		}
		else
		{
			GameObject.DestroyImmediate(compo);
		}
		
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_Find(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		string childPath = LuaRgsHelper.Get<string>(2);
		
		// The path is relative to this object. A missing child gives nil, not an error.
		Transform child = GO_self.transform.Find(childPath);
		
		if (child==null) {
			LuaRgsHelper.PutNil();
			return 1;
		}

		LuaRgsHelper.Put<GameObject>(child.gameObject);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_GetChild(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		int child_index = LuaRgsHelper.Get<int>(2);
		
		Transform transform_self = GO_self.transform;
		if(child_index < 0 || child_index >= transform_self.childCount) {
			LuaRgsHelper.PutNil();
			return 1;
		}
		
		GameObject child = transform_self.GetChild(child_index).gameObject;
		LuaRgsHelper.Put<GameObject>(child);
		return 1;
	}

	/// <summary>
	/// Passes the object to GreenRecycle instead of calling Destroy directly, and skips a null
	/// object.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_DestroySelf(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		if (GO_self!=null)
		{
			GO_self.GreenRecycle();
		}
		return 0;
	}
	
	/// <summary>
	/// Returns the Lua value that LuaToVariables holds as a registry reference. A missing component
	/// or a negative m_ref_self means no reference, so nil is returned.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_GO_self(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		LuaToVariables compo = GO_self.X_GetComponent<LuaToVariables>(); 
		if (compo == null || compo.m_ref_self < 0) {
			LuaDLL.lua_pushnil (L);
			return 1;
		}
		// Init runs before the registry lookup, and lua_rawgeti then pushes the stored value.
		compo.Init();
		LuaDLL.lua_rawgeti (L, LuaIndexes.LUA_REGISTRYINDEX, compo.m_ref_self);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_GO_active(IntPtr L)
	{
		// activeSelf is the object's own flag. It can be true while a parent is inactive.
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		LuaRgsHelper.Put<bool>(GO_self.activeSelf);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_GO_active(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		bool value = LuaRgsHelper.Get<bool>(3);
		GO_self.SetActive(value);
		return 0;
	}

	/// <summary>
	/// Sets the local position from x in slot 2 and y in slot 3. z is kept unless slot 4 holds a
	/// number, so GO_SetPosition(go, 5, 6) on an object at (1,2,3) moves it to (5,6,3).
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GO_SetPosition(IntPtr L)
	{
		Transform tf_self = LuaRgsHelper.GetTransform(1);
		
		float x = LuaRgsHelper.Get<float>(2);
		float y = LuaRgsHelper.Get<float>(3);
		float z = tf_self.localPosition.z;
		if (LuaRgsHelper.IsType<float>(4)) {
			z = LuaRgsHelper.Get<float>(4);
		}
		tf_self.localPosition = new Vector3(x, y, z);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GO_GetPosition(IntPtr L)
	{
		// Returns x, y and z as three separate Lua values rather than a vector.
		Transform tf_self = LuaRgsHelper.GetTransform(1);
		var pos = tf_self.localPosition;
		LuaRgsHelper.Put<float>(pos.x);
		LuaRgsHelper.Put<float>(pos.y);
		LuaRgsHelper.Put<float>(pos.z);
		return 3;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GO_SetScale(IntPtr L)
	{
		// Follows the same rules as GO_SetPosition, so z scale is kept when slot 4 is absent.
		Transform tf_self = LuaRgsHelper.GetTransform(1);
		
		float x = LuaRgsHelper.Get<float>(2);
		float y = LuaRgsHelper.Get<float>(3);
		float z = tf_self.localScale.z;
		if (LuaRgsHelper.IsType<float>(4)) {
			z = LuaRgsHelper.Get<float>(4);
		}
		tf_self.localScale = new Vector3(x, y, z);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GO_GetScale(IntPtr L)
	{
		Transform tf_self = LuaRgsHelper.GetTransform(1);
		var scale = tf_self.localScale;
		LuaRgsHelper.Put<float>(scale.x);
		LuaRgsHelper.Put<float>(scale.y);
		LuaRgsHelper.Put<float>(scale.z);
		return 3;
	}

	/// <summary>
	/// pathSlot is the slot of the optional child path for GetComponent.
	/// </summary>
	internal static T GetSelfComponent<T>(int pathSlot)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		return GetComponent<T>(GO_self, pathSlot);
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_PlayAnimation(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		string nameAnim = LuaRgsHelper.Get<string>(2); // 要播放动画的名字
		Animator animator = GO_self.X_GetComponent<Animator>();
		if (animator != null)
		{
			// Rebind resets the Animator to its default state before the named state is played
			// from the start.
			animator.Rebind ();
			float speed = 1.0f; // animator的播放速度  0为停止
			if (LuaRgsHelper.IsType<float>(3)) {
				speed = LuaRgsHelper.Get<float>(3);
			}
			animator.enabled = true;
            animator.speed = speed;
            animator.Play(nameAnim);
        }
        else
        {
            FWDebugUtil.LogError("GO_PlayAnimation err.not find Animator");
        }
        return 0;
	}

	/// <summary>
	/// The state name is in slot 2 and the optional child path in slot 3.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int Animator_Play(IntPtr L)
	{
		var animator = GetSelfComponent<Animator>(3);
		var nameAnim = LuaRgsHelper.Get<string>(2);
		// Enabling is needed because Animator_Stop disables the component.
		animator.enabled = true;
		animator.Play(nameAnim);
		return 0;
	}

	/// <summary>
	/// The optional child path is in slot 2. Disabling the Animator freezes it on its current pose.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int Animator_Stop(IntPtr L)
	{
		var animator = GetSelfComponent<Animator>(2);
		animator.enabled = false;
		return 0;
	}

	//lua  animationJump  = go:GetComponent(Animator);
	//Animator_PlayByParam(animationJump, "blend", 0.5f, "state", 0);
	// 参数1: Animator是动画控制器, 参数2:动画中的Blend参数, 参数3:jump动画权重,参数4:Animator中的状态名字, 参数5:动画起始的归一化时间
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int Animator_PlayByParam(IntPtr L)
	{
		var animator = LuaRgsHelper.Get<Animator>(1); // 动画控制器;
		var nameBlend = LuaRgsHelper.Get<string>(2); // 动画中的Blend参数
		float weight = LuaRgsHelper.Get<float>(3); // jump动画权重
		var nameAnimatorState = LuaRgsHelper.Get<string>(4); // Animator中的状态名字
		float normalizedTime = LuaRgsHelper.Get<float>(5); // 动画起始的归一化时间

		animator.SetFloat(nameBlend, weight); // 设置jump对应的layer层的权重
		// Plays on layer 0, starting at the given fraction of the state, so 0.5 starts halfway
		// through.
		animator.Play(nameAnimatorState, 0, normalizedTime); //播放jump动画

		return 0;
	}

	/// <summary>
	/// lua Animator_GetCurrentStateLength(animator)
	/// 获得当前播放的动画状态的全长
	/// </summary>
	/// <param name="L"></param>
	/// <returns></returns>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int Animator_GetCurrentStateLength(IntPtr L)

	{
		var animator = LuaRgsHelper.Get<Animator>(1); // 动画控制器;
		// Reads only layer 0 and gives the length, in seconds, of the state playing now.
		LuaRgsHelper.Put<float>(animator.GetCurrentAnimatorStateInfo (0).length); // 动画全长
		return 1;
	}

	/// <summary>
	/// Slot 2 picks the action on the Rotate2DComponent from CheckArg. 1 sets the angle speed
	/// (default 20) and calls Play. 2 waits for slot 3 seconds. 3 clears YO_angleUpdate and stops.
	/// 4 sets the speed and calls PlayUpdate. Any other mode does nothing.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GO_TweenRotate2D(IntPtr L)
	{
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		GameMod.Rotate2DComponent rotate = GameMod.Rotate2DComponent.CheckArg(GO_self);
		
		int mode = LuaRgsHelper.Get<int>(2);
		if (mode==1) {
			float angleSpeed = 20;
			if (LuaRgsHelper.IsType(3, typeof(float))) {
				angleSpeed = LuaRgsHelper.Get<float>(3);
			}
            rotate.YO_angleSpeed = angleSpeed;
			GameMod.Rotate2DComponent.Play(rotate);
		}
		else if (mode==2) {
			float seconds = LuaRgsHelper.Get<float>(3);
			rotate.Wait(seconds);
		}
		else if (mode==3) {
			rotate.YO_angleUpdate = false;
			rotate.Stop();
		}
		else if (mode==4) {
			float angleSpeed = 20;
			if (LuaRgsHelper.IsType(3, typeof(float))) {
				angleSpeed = LuaRgsHelper.Get<float>(3);
			}
            rotate.YO_angleSpeed = angleSpeed;
			GameMod.Rotate2DComponent.PlayUpdate(rotate);
		}
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int GO_SetSortedBehavior(IntPtr L)
	{
		// The SortedBehavior is added before the slot 2 widget is checked, so it stays on the
		// object even when that object has no UIWidget.
		GameObject GO_self = LuaRgsHelper.GetGameObject(1);
		SortedBehavior sortedBehavior = GO_self.X_GetComponent<SortedBehavior>();
		if (sortedBehavior == null) {
			sortedBehavior = GO_self.AddComponent<SortedBehavior>();
		}
		GameObject widgetInFrontObject = LuaRgsHelper.GetGameObject(2);
		var widget = widgetInFrontObject.GetComponent<UIWidget>();
		if (widget == null) {
			return 0;
		}
		sortedBehavior.widgetInFrontOrder = widget;
		
		// Slots 3 to 7 are each optional. A missing slot leaves that field at its current value,
		// so a later call can change one setting without resetting the rest.
		if (LuaRgsHelper.IsArg(3)) {
			sortedBehavior.adjust = LuaRgsHelper.Get<int>(3);
		}
		if (LuaRgsHelper.IsArg(4)) {
			sortedBehavior.adjustWhenLateUpdate = LuaRgsHelper.Get<bool>(4);
		}
		if (LuaRgsHelper.IsArg(5)) {
			sortedBehavior.fixedRQ = LuaRgsHelper.Get<int>(5);
		}
		if (LuaRgsHelper.IsArg(6)) {
			sortedBehavior.particleLayer = LuaRgsHelper.Get<int>(6);
		}
		if (LuaRgsHelper.IsArg(7)) {
			sortedBehavior.includedChildren = LuaRgsHelper.Get<bool>(7);
		}
		return 0;
	}
}
