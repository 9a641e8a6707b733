/*
 * Lets Lua attach UI event callbacks to GameObjects and adjust a few component properties.
 * SetScript parses a handler name into NGUIScriptHandler, then finds or adds an NGUIScriptListener
 * (or a DragDropItem for the drag-drop names). It stores the LuaFunction under that name and puts
 * a delegate wrapping it into the matching event field. GetScript reads the stored function back,
 * and RemoveScript clears both the stored entry and the event field. The listener owns its stored
 * functions: replacing one disposes the old one, and OnDestroy disposes all of them when the
 * object goes away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using LuaInterface;
using Waste;
/*
 * 通过luaState为GameObject添加cs脚本,从而能够接收cs的回调函数
 */
public class NGUIScriptListener : UIEventListener
{
    /// <summary>
    /// Maps each handler name to the LuaFunction registered for it, one entry per name. The
    /// functions are kept here so they can be disposed later.
    /// </summary>
    private Dictionary<string, LuaFunction> callbackFunc;
    public NGUIScriptListener()
    {
        callbackFunc = new Dictionary<string, LuaFunction>(10);
    }

    /// <summary>
    /// Reuses a listener already on the object, so repeated SetScript calls on one GameObject share
    /// a single component and a single dictionary.
    /// </summary>
    public static NGUIScriptListener GetScript(GameObject go)
    { 
        NGUIScriptListener listener = GCOptimize.X_GetComponent<NGUIScriptListener>(go);
        if (listener == null)
        {
            listener = go.AddComponent<NGUIScriptListener>();
        }

        return listener;
    }

    /// <summary>
    /// Replacing an entry disposes the previous function before storing the new one. Passing null,
    /// as RemoveScript does, disposes the old function and leaves a null entry under that name.
    /// </summary>
    public void SetScriptFunc(string k,LuaFunction func)
    {
        LuaFunction oldFunc = null; 
        if(callbackFunc.TryGetValue(k,out oldFunc))
        {
            if (oldFunc != null)
            {
                oldFunc.Dispose();
                oldFunc = null;
            }

            callbackFunc[k] = func;
        }
        else
        {
            callbackFunc.Add(k, func);
        }
    }

    /// <summary>
    /// Returns null for a name that was never set or has been cleared.
    /// </summary>
    public LuaFunction GetScriptFunc(string k)
    {
        return callbackFunc.GetValueOrDefault(k);
    }

    /// <summary>
    /// Disposes every stored function and then empties the map. OnDestroy is the only caller.
    /// </summary>
    void ClearScriptFunc()
    {
        Dictionary<string, LuaFunction>.Enumerator enumerator = callbackFunc.GetEnumerator();
        while(enumerator.MoveNext())
        {
            LuaFunction func = enumerator.Current.Value;
            if (func != null)
            {
                func.Dispose();
                func = null;
            }
        }

        callbackFunc.Clear();
    }
  
    /// <summary>
    /// All UIEventListener delegates are dropped before the Lua functions they wrap are disposed by
    /// ClearScriptFunc.
    /// </summary>
    void OnDestroy()
    { 
        onDoubleClick = null;
        onSelect = null;
        onScroll = null;
        onClick = null;
        onKey = null;
        onHover = null;
        onPress = null;
        onDragStart = null;
        onDragOver = null;
        onDragOut = null;
        onDragEnd = null;
        onDrag = null;
        onDrop = null;
        onTooltip = null;
        ClearScriptFunc();
    }
}

public class LuaToScriptObject
{
    /// <summary>
    /// Called from Lua as SetScript(obj, "OnClick", fn). It needs three arguments: a live
    /// GameObject in arg 1 and a Lua function in arg 3; otherwise it raises a Lua error.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetScript(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 3, "Usage: SetScript(\"type\", function)");
        GameObject obj = LuaRgsHelper.GetGameObject(1);
        if (obj == null)
        {
            LuaDLL.luaL_error(L, "invalid self to method: LuaToScriptObject:SetScript");
            return 0;
        }

        if (LuaDLL.lua_type(L, 3) != LuaTypes.LUA_TFUNCTION)
        {
            LuaDLL.luaL_error(L, "Lua callback type must be LuaFunction!");
            return 0;
        }
        string strHandler = LuaRgsHelper.Get<string>(2);
        // An unknown name makes Enum.Parse throw, before the function is taken. Matching is case
        // sensitive.
        NGUIScriptHandler enumHandler = (NGUIScriptHandler)Enum.Parse(typeof(NGUIScriptHandler), strHandler,false);
        // From here the LuaFunction must end up owned. Each handled case stores it in a component,
        // which disposes it later, and the default case disposes it at once.
        LuaFunction func = LuaRgsHelper.Get<LuaFunction>(3);

        switch (enumHandler)
        {
            case NGUIScriptHandler.OnSelect:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    // The wrapped delegate forwards NGUI's (GameObject, bool) arguments to the Lua
                    // function. The dictionary entry keeps the same function available to
                    // GetScript and for disposal.
                    listener.onSelect = LuaRgsHelper.MakeDelegateV<GameObject, bool>(func).Invoke;
                    break;
                }
            case NGUIScriptHandler.OnTooltip:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    listener.onTooltip = LuaRgsHelper.MakeDelegateV<GameObject, bool>(func).Invoke;
                    break;
                }
            case NGUIScriptHandler.OnClick:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    listener.onClick = LuaRgsHelper.MakeDelegateV<GameObject>(func).Invoke;
                    break;
                }
            // The OnPointerDown name is wired to NGUI's onPress event; further down, OnDragStop
            // maps to onDragEnd.
            case NGUIScriptHandler.OnPointerDown:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    listener.onPress = LuaRgsHelper.MakeDelegateV<GameObject, bool>(func).Invoke;
                    break;
                }
            case NGUIScriptHandler.OnDragStart:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    listener.onDragStart = LuaRgsHelper.MakeDelegateV<GameObject>(func).Invoke;
                    break;
                }
            case NGUIScriptHandler.OnDrag:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    // onDrag delivers a GameObject and a Vector2 delta, so this delegate uses the
                    // InvokeVector2 entry point.
                    listener.onDrag = LuaRgsHelper.MakeDelegateV<GameObject, Vector2>(func).InvokeVector2;
                    break;
                }
            case NGUIScriptHandler.OnDragStop:
                {
                    NGUIScriptListener listener = NGUIScriptListener.GetScript(obj);
                    listener.SetScriptFunc(strHandler, func);

                    listener.onDragEnd = LuaRgsHelper.MakeDelegateV<GameObject>(func).Invoke;
                    break;
                }
            // The drag-drop names go to a DragDropItem component, found or added by its own
            // GetScript. The release callback also receives a second GameObject.
            case NGUIScriptHandler.OnDragDropStart:
                {
                    DragDropItem dragScript = DragDropItem.GetScript(obj);
                    dragScript.SetScriptFunc(strHandler, func);
                    dragScript.onDragDropStart = LuaRgsHelper.MakeDelegateV<GameObject>(func).Invoke; 
                    break;
                }
            case NGUIScriptHandler.OnDragDropRelease:
                {
                    DragDropItem dragScript = DragDropItem.GetScript(obj);
                    dragScript.SetScriptFunc(strHandler, func);
                    dragScript.onDragDropRelease = LuaRgsHelper.MakeDelegateV<GameObject, GameObject>(func).Invoke;
                    break;
                }
            // A parsed name with no binding here gets its function disposed rather than kept.
            default:
                if (func != null)
                {
                    func.Dispose();
                    func = null;
                }
                break;
        }

        return 0;
    }

    /// <summary>
    /// Called as GetScript(obj, "OnClick") and needs two arguments.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int GetScript(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 2, "Usage: GetScript(\"type\")");
        GameObject obj = LuaRgsHelper.GetGameObject(1);
        if (obj == null)
        {
            LuaDLL.luaL_error(L, "invalid self to method: LuaToScriptObject:GetScript");
            return 0;
        }

        // The function SetScript keeps for the name, on the component it went to; nil when none.
        string strHandler = LuaRgsHelper.Get<string>(2);
        DragDropItem dropScript = GCOptimize.X_GetComponent<DragDropItem>(obj);
        NGUIScriptListener scriptListener = GCOptimize.X_GetComponent<NGUIScriptListener>(obj);
        // DragDropItem is consulted first, so a name stored on both components returns the
        // drag-drop function.
        LuaFunction func = dropScript != null ? dropScript.GetScriptFunc(strHandler) : null;
        if (func == null && scriptListener != null)
            func = scriptListener.GetScriptFunc(strHandler);
        LuaRgsHelper.PutVarObject(func);
        return 1;
    }
    /// <summary>
    /// Clears a binding made by SetScript: SetScriptFunc(name, null) disposes the stored function,
    /// then the event field is nulled. Only OnDragDropStart, OnDragDropRelease, OnClick,
    /// OnPointerDown, OnDrag and OnDragStop are handled. Other names, and objects lacking the
    /// component, are left unchanged.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int RemoveScript(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 2, "Usage: RemoveScript(\"type\")");
        GameObject obj = LuaRgsHelper.GetGameObject(1);

        if (obj == null)
        {
            LuaDLL.luaL_error(L, "invalid self to method: LuaToScriptObject:RemoveScript");
            return 0;
        }

        string strHandler = LuaScriptMgr.GetString(L, 2);
        NGUIScriptHandler enumHandler = (NGUIScriptHandler)Enum.Parse(typeof(NGUIScriptHandler), strHandler, false);
        DragDropItem dropScript = GCOptimize.X_GetComponent<DragDropItem>(obj);
        if (dropScript != null)
        {
            switch (enumHandler)
            {
                case NGUIScriptHandler.OnDragDropStart:
                    dropScript.SetScriptFunc(strHandler, null);
                    dropScript.onDragDropStart = null;
                    break;
                case NGUIScriptHandler.OnDragDropRelease:
                    dropScript.SetScriptFunc(strHandler, null);
                    dropScript.onDragDropRelease = null;
                    break;
            }
        }

        NGUIScriptListener scriptListener = GCOptimize.X_GetComponent<NGUIScriptListener>(obj);
        if (scriptListener != null)
        {
            switch (enumHandler)
            {
                case NGUIScriptHandler.OnClick:
                    scriptListener.SetScriptFunc(strHandler, null);
                    scriptListener.onClick = null;
                    break;
                case NGUIScriptHandler.OnPointerDown:
                    scriptListener.SetScriptFunc(strHandler, null);
                    scriptListener.onPress = null;
                    break;
                case NGUIScriptHandler.OnDrag:
                    scriptListener.SetScriptFunc(strHandler, null);
                    scriptListener.onDrag = null;
                    break;
                case NGUIScriptHandler.OnDragStop:
                    scriptListener.SetScriptFunc(strHandler, null);
                    scriptListener.onDragEnd = null;
                    break;
            }
        }

        return 0;
    }

    /// <summary>
    /// Pushes the GameObject's name. A missing object raises a Lua error and pushes nil, so the
    /// function still reports one result.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int GetName(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 1, "Usage: GetName()");
        GameObject obj = LuaRgsHelper.GetGameObject(1);

        if (obj == null)
        {
            LuaDLL.luaL_error(L, "invalid self to method: LuaToScriptObject:GetName");
            LuaRgsHelper.PutNil();
            return 1;
        }

        LuaRgsHelper.Put<string>(obj.name);
        return 1;
    }

    /// <summary>
    /// Arg 1 must be a UIWidget. Arg 2 is read as a float and written to alpha, so 0.5 draws the
    /// widget half transparent.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetDrawAlpha(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetDrawAlpha(bool)");
        if (LuaRgsHelper.CheckTypes(1, typeof(UIWidget)))
        {
            UIWidget comp = LuaRgsHelper.GetComponent<UIWidget>(1);
            comp.alpha = LuaRgsHelper.Get<float>(2);
        }
        else
        {
            LuaDLL.luaL_error(L, "invalid arguments to method: Component:SetDrawAlpha");
        }

        return 0;
    }
    /// <summary>
    /// Shows or hides the GameObject that owns the component in arg 1, through M5UITools.SetActive.
    /// Any Component type is accepted, not just widgets.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetVisible(IntPtr L)
    {
        LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetVisible(bool)");
        if (LuaRgsHelper.CheckTypes(1, typeof(Component), typeof(bool)))
        {
            Component comp = LuaRgsHelper.Get<Component>(1);
            bool visible = LuaRgsHelper.Get<bool>(2);
            M5UITools.SetActive(comp.gameObject, visible);
        }
        else
        {
            LuaDLL.luaL_error(L, "invalid arguments to method: Component:SetVisible");
        }

        return 0;
    }

    /// <summary>
    /// The ratio mode is set before the size, so the new width from arg 2 is applied while the
    /// widget keeps its aspect ratio based on width.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetBaseOnWidth(IntPtr L)
    {
        if (LuaScriptMgr.CheckTypes(L, 1, typeof(UIWidget)))
        {
            UIWidget comp = LuaRgsHelper.GetComponent<UIWidget>(1);
            comp.keepAspectRatio = UIWidget.AspectRatioSource.BasedOnWidth;
            comp.width = LuaRgsHelper.Get<int>(2);
        }
        else
        {
            LuaDLL.luaL_error(L, "invalid arguments to method: Component:SetBaseOnWidth");
        }

        return 0;
    }

    /// <summary>
    /// 以高为基础宽高比自动缩放
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetBaseOnHeight(IntPtr L)
    {
        // Same steps as SetBaseOnWidth, except that height drives the ratio and arg 2 becomes the
        // new height.
        if (LuaScriptMgr.CheckTypes(L, 1, typeof(UIWidget)))
        {
            UIWidget comp = LuaRgsHelper.GetComponent<UIWidget>(1);
            comp.keepAspectRatio = UIWidget.AspectRatioSource.BasedOnHeight;
            comp.height = LuaRgsHelper.Get<int>(2);
        }
        else
        {
            LuaDLL.luaL_error(L, "invalid arguments to method: Component:SetBaseOnHeight");
        }

        return 0;
    }

    /// <summary>
    /// Uses DOTween to shake the transform of the GameObject in arg 1 for arg 2 seconds, with
    /// strength (arg 3, arg 4, 0). Further settings: 10 vibrations, randomness 90, snapping to
    /// whole units, fade-out off.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int ShakePosition(IntPtr L)
    {
        GameObject go = LuaRgsHelper.GetGameObject(1);
        Transform trans = go.transform;
        float duration = LuaRgsHelper.Get<float>(2);
        float x = LuaRgsHelper.Get<float>(3);
        float y = LuaRgsHelper.Get<float>(4);
        trans.DOShakePosition(duration, new Vector3(x, y, 0), 10, 90f, true, false);
        return 0;
    }

    /// <summary>
    /// Arg 3 locates the widget through LuaToGameObject.GetSelfComponent and arg 2 supplies the new
    /// depth. If no widget is found, nothing changes.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int SetNGUIDrawDepth(IntPtr L)
    {
        UIWidget widget = LuaToGameObject.GetSelfComponent<UIWidget>(3);
        if (widget != null)
        {
            widget.depth = LuaRgsHelper.Get<int>(2);
        }

        return 0;
    }
}
