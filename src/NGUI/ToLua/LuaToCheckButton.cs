/*
 * Exposes NGUI's UIToggle to Lua scripts as a class named CheckButton, registered with Component
 * as its parent. Register attaches the toggle-specific callbacks defined here, along with handlers
 * borrowed from the LuaToScriptObject, LuaToFontString, LuaToTexture and LuaToGameObject bindings.
 * Each callback here treats stack index 1 as the UIToggle receiver. When the IsType check on that
 * receiver fails, the callback raises a Lua error through luaL_error instead of acting.
 */
using System;

using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
    public class LuaToCheckButton
    {
        /// <summary>
        /// This is the name under which the class is registered for Lua. The error messages below
        /// repeat it as a literal, so renaming it means editing those strings too.
        /// </summary>
        const string TypeOfCheckButton = "CheckButton";

        public static void Register(IntPtr L)
        {
            // Every FunctionX and PropertyX call sits inside the using block for the object
            // RgsClass returns. Add new members inside that block so they are issued with this
            // class's registration.
            using (LuaRgsHelper.RgsObject rgsClass = LuaRgsHelper.RgsClass<UIToggle, Component>(TypeOfCheckButton))
            {
                LuaRgsHelper.FunctionX("GetChecked", GetChecked);
                LuaRgsHelper.FunctionX("SetChecked", SetChecked);
                LuaRgsHelper.FunctionX("GetCheckedTexture", GetCheckedTexture);
                LuaRgsHelper.FunctionX("Enable", Enable);
                LuaRgsHelper.FunctionX("Disable", Disable);
                // These entries reuse handlers defined in other binding classes rather than
                // toggle-specific code.
                LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);
                LuaRgsHelper.FunctionX("SetScript", LuaToScriptObject.SetScript);
                LuaRgsHelper.FunctionX("GetScript", LuaToScriptObject.GetScript);
                LuaRgsHelper.FunctionX("GetFontString", LuaToFontString.GetFontString);
                LuaRgsHelper.FunctionX("GetTexture", LuaToTexture.GetTexture);
                LuaRgsHelper.FunctionX("GetLazyTexture", LuaToGameObject.GetNGUILazyTexture);
                // The Lua property GO_index is backed by the gameId accessors, not by anything
                // named index. Both properties pass a getter and a setter.
                LuaRgsHelper.PropertyX("GO_index", LuaToGameObject.get_GO_gameId, LuaToGameObject.set_GO_gameId);
                LuaRgsHelper.PropertyX("GO_depth", LuaToGameObject.get_GO_depth, LuaToGameObject.set_GO_depth);
            }
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int Enable(IntPtr L)
        {
            // Argument 1 is checked before the type test. Enable pushes nothing and returns 0, so
            // Lua receives no result.
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Enable(\"void\")");
            if (LuaRgsHelper.IsType<UIToggle>(1))
            {
                UIToggle toggle = LuaRgsHelper.Get<UIToggle>(1);
                // Only interactable changes and the checked value is left as it was. Disable takes
                // the same path with false.
                toggle.interactable = true;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: CheckButton:Enable");
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int Disable(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Enable(\"void\")");
            if (LuaRgsHelper.IsType<UIToggle>(1))
            {
                UIToggle toggle = LuaRgsHelper.Get<UIToggle>(1);
                toggle.interactable = false;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: CheckButton:Enable");
            }
            return 0;
        }
        
        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int GetChecked(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: GetChecked()");
            if (LuaRgsHelper.IsType<UIToggle>(1))
            {
                UIToggle toggle = LuaRgsHelper.Get<UIToggle>(1);
                // Pushes the toggle's value as a Lua boolean, so a checked toggle yields true. The
                // count of 1 tells Lua that one result is on the stack.
                LuaRgsHelper.Put(toggle.value);
                return 1;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: CheckButton:GetChecked");
                // False is pushed after the error call, so this path, which ends in return 1,
                // still has a value on the stack.
                LuaRgsHelper.Put(false);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int SetChecked(IntPtr L)
        {
            // Unlike the other callbacks, no argcheck runs first. Argument 1 must pass IsType, and
            // argument 2 is read as the new checked state; for example, btn:SetChecked(true)
            // assigns toggle.value = true.
            if (LuaRgsHelper.IsType<UIToggle>(1))
            {
                UIToggle toggle = LuaRgsHelper.Get<UIToggle>(1);
                toggle.value = LuaRgsHelper.Get<bool>(2);
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: CheckButton:SetChecked");
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int GetCheckedTexture(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: GetCheckedTexture()");
            if (LuaRgsHelper.IsType<UIToggle>(1))
            {
                UIToggle toggle = LuaRgsHelper.Get<UIToggle>(1);
                // activeSprite is cast with as, so a missing sprite and a widget of some other
                // type both end in nil rather than an error.
                UISprite sprite = toggle.activeSprite as UISprite;
                if (sprite != null)
                {
                    LuaRgsHelper.Put(sprite);
                }
                else
                {
                    LuaRgsHelper.PutNil();
                }
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: CheckButton:GetCheckedTexture");
                LuaRgsHelper.PutNil();
            }
            // Every branch has pushed exactly one value (the sprite, nil, or nil after the error),
            // which matches this count.
            return 1;
        }
    }
}
