/*
 * Registers the Lua class Button for NGUI UIButton components, with Component as its base, so
 * scripts can change a button's sprite names and its enabled state. Register binds the local
 * callbacks together with shared callbacks from other ToLua classes for visibility, script
 * attachment, font strings, textures and the GO_index and GO_depth properties. Each local callback
 * checks its arguments, confirms that argument 1 is a UIButton and then writes one UIButton field;
 * on a type mismatch it raises a Lua error instead.
 */
using UnityEngine;
using NGUI;
using DG.Tweening;
using LuaInterface;
using NGUI.ToLua;
using System;

#pragma warning disable 0618
namespace NGUI.ToLua
{
    public class LuaToButton
    {
        /// <summary>
        /// The name this class is registered under in Lua.
        /// </summary>
        public const string TypeOfButton = "Button";

        public static void Register(System.IntPtr L)
        {
            using (var rgs = LuaRgsHelper.RgsClass<UIButton, UnityEngine.Component>(TypeOfButton))
            {
                LuaRgsHelper.FunctionX("SetNormalTexture", SetNormalTexture);
                LuaRgsHelper.FunctionX("SetHighlightTexture", SetHighlightTexture);
                LuaRgsHelper.FunctionX("SetPressedTexture", SetPressedTexture);
                LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);
                LuaRgsHelper.FunctionX("Enable", Enable);
                LuaRgsHelper.FunctionX("Disable", Disable);
                LuaRgsHelper.FunctionX("GetFontString", LuaToFontString.GetFontString);
                LuaRgsHelper.FunctionX("SetScript", LuaToScriptObject.SetScript);
                LuaRgsHelper.FunctionX("GetScript", LuaToScriptObject.GetScript);
                LuaRgsHelper.FunctionX("GetTexture", LuaToTexture.GetTexture);
                LuaRgsHelper.FunctionX("GetLazyTexture", LuaToGameObject.GetNGUILazyTexture);
                // GO_index is backed by LuaToGameObject's game-id accessors, and GO_depth by its
                // depth accessors.
                LuaRgsHelper.PropertyX("GO_index", LuaToGameObject.get_GO_gameId, LuaToGameObject.set_GO_gameId);
                LuaRgsHelper.PropertyX("GO_depth", LuaToGameObject.get_GO_depth, LuaToGameObject.set_GO_depth);
            }
        }
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        static int SetNormalTexture(IntPtr L)
        {
            // Checked against two arguments: the button itself (method-call syntax) and the sprite
            // name. The usage text describes the expected call.
            LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetNormalTexture(\"path\")");
            if(LuaScriptMgr.CheckTypes(L, 1, typeof(UIButton)))
            {
                UIButton obj = LuaRgsHelper.Get<UIButton>(1);
                string path = LuaRgsHelper.Get<string>(2);
                // Despite the method name, only the sprite name is assigned and no texture is
                // loaded here.
                obj.normalSprite = path;
            }
            else
            {
                // Raises a Lua error that names the method when argument 1 is not a UIButton.
                LuaDLL.luaL_error(L, "invalid arguments to method: Button:SetNormalTexture");
            }
            return 0;
        }
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        static int SetHighlightTexture(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetHighlightTexture(\"path\")");
            if(LuaRgsHelper.IsType(1, typeof(UIButton)))
            {
                UIButton obj = LuaRgsHelper.Get<UIButton>(1);
                string path = LuaRgsHelper.Get<string>(2);
                // Highlight maps to the hover sprite of the NGUI button.
                obj.hoverSprite = path;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: Button:SetHighlightTexture");
            }
            return 0;
        }
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        static int SetPressedTexture(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetPressedTexture(\"path\")");
            if(LuaRgsHelper.IsType(1, typeof(UIButton)))
            {
                UIButton obj = LuaRgsHelper.Get<UIButton>(1);
                string path = LuaRgsHelper.Get<string>(2);
                // The pressed state gets its own sprite name, set the same way as the normal and
                // hover sprites.
                obj.pressedSprite = path;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: Button:SetPressedTexture");
            }
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int Enable(IntPtr L)
        {
            // Only argument 1, the button, is expected; "void" in the usage text means no further
            // argument.
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Enable(\"void\")");
            if (LuaRgsHelper.IsType(1, typeof(UIButton)))
            {
                UIButton obj = LuaRgsHelper.Get<UIButton>(1);
                // Setting isEnabled is all Enable does; Disable below sets the same flag back to
                // false.
                obj.isEnabled = true;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: Button:Enable");
            }
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int Disable(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Disable(\"void\")");
            if (LuaRgsHelper.IsType(1, typeof(UIButton)))
            {
                UIButton obj = LuaRgsHelper.Get<UIButton>(1);
                // The button stays registered and visible; only its isEnabled flag changes.
                obj.isEnabled = false;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: Button:Disable");
            }
            return 0;
        }
    }
}
