using DG.Tweening;
using DG.Tweening.Plugins;
using DG.Tweening.Plugins.Options;
using DG.Tweening.Core;
using DG.Tweening.Core.Enums;
using UnityEngine;

namespace DG.Tweening.NGUI
{
	/// <summary>
	/// Extension helpers that tween NGUI objects; each transform helper first completes any running
	/// tween on the same transform so a new call never fights an older one.
	/// </summary>
	public static class DOTweenExtension {
		static float AlphaGetter(this UIPanel panel){return panel.alpha;}
		static void AlphaSetter(this UIPanel panel,float alpha){panel.alpha = alpha;}

		static float AlphaGetter(this UIWidget sprite){return sprite.alpha;}
		static void AlphaSetter(this UIWidget sprite,float alpha){sprite.alpha = alpha;}

		static Color Color2Getter(this UIWidget sprite){return sprite.color;}
		static void Color2Setter(this UIWidget sprite,Color color){sprite.color = color;}

		/// <summary>
		/// Tweens the panel's alpha to endValue; the caller sets target, ease and playback.
		/// </summary>
		public static Tweener DOPanelFade(this UIPanel panel, float endValue, float duration)
		{
			return DOTween.To(panel.AlphaGetter, panel.AlphaSetter, endValue, duration);
		}

		/// <summary>
		/// Tweens the widget's alpha to endValue; the caller sets target, ease and playback.
		/// </summary>
		public static Tweener DOSpriteFade(this UIWidget sprite, float endValue, float duration)
		{
			return DOTween.To(sprite.AlphaGetter, sprite.AlphaSetter, endValue, duration);
		}

		public static Tweener SlideY(this Transform t , float yPos, float dur, Ease ease = Ease.OutQuad, float easeParam = 1.7f)
		{
			// Jumps earlier tweens targeting this transform to their end state, so a repeated
			// SlideY starts from the last target, not mid-flight.
			DOTween.Complete(t, false);

			// Moves to local (0, yPos, 0), so any local x or z offset is lost; SetTarget lets the
			// next call's Complete find this tween.
			return t.DOLocalMove(new Vector3(0,yPos,0), dur, false).SetEase(ease, easeParam).SetTarget(t);
		}

		public static Tweener Rotate(this GameObject go, float eulerZ , float dur)
		{
			// Same completion rule as SlideY, keyed on the transform rather than the GameObject.
			DOTween.Complete(go.transform, false);

			return go.transform.DOLocalRotate(new Vector3(0,0,eulerZ), dur, RotateMode.Fast).SetTarget(go.transform);
		}
	}
}
