/*
 * Supplies shared HUD styling: layout and timing constants, border and text colors, easing
 * helpers, and two outline sprites drawn in code for speech-bubble panels. Both sprites are built
 * together the first time either property is read, then cached in static fields until Shutdown
 * destroys them; a later read rebuilds them. Each texture is rasterized pixel by pixel from
 * distance-based alpha functions: a rounded or square-cornered rectangle outline with a gap cut
 * into its right edge, plus a two-segment arrow tail pointing right through that gap.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
	internal static class DTIOHudTheme
	{
		internal const float BatteryBarWidth = 6.18492f;
		internal const float BubbleRadius = 12f;
		internal const float BubbleStrokeWidth = 1.25f;
		internal const float RowFadeSeconds = 0.2f;
		internal const float BubbleFadeSeconds = 0.18f;
		internal const float StatusColorSeconds = 0.22f;
		internal const float AmmoPulseSeconds = 0.2f;
		internal const float AmmoPulseScale = 1.08f;
		/// <summary>
		/// Texture and sprite caches filled only by EnsureBubbleSprites and cleared by Shutdown.
		/// </summary>
		private static Texture2D bubbleOutlineTexture;
		private static Sprite bubbleOutlineSprite;
		private static Texture2D angularBubbleOutlineTexture;
		private static Sprite angularBubbleOutlineSprite;

		internal static readonly Color BubbleBorderInfo = new Color(0.32f, 0.86f, 1f, 0.52f);
		internal static readonly Color BubbleBorderThreat = new Color(1f, 0.68f, 0.16f, 0.72f);
		internal static readonly Color BubbleBorderAttack = new Color(1f, 0.18f, 0.12f, 0.78f);
		internal static readonly Color BubbleBorderError = new Color(1f, 0.3f, 0.24f, 0.6f);
		internal static readonly Color BubbleBorderCritical = new Color(1f, 0.02f, 0.02f, 0.96f);
		internal static readonly Color NameText = new Color(0.66f, 0.91f, 1f, 0.98f);
		internal static readonly Color BubbleText = new Color(0.86f, 0.96f, 1f, 1f);
		internal static readonly Color BubbleThreatText = new Color(1f, 0.82f, 0.36f, 1f);
		internal static readonly Color BubbleAttackText = new Color(1f, 0.34f, 0.28f, 1f);
		internal static readonly Color BubbleErrorText = new Color(1f, 0.78f, 0.76f, 1f);
		internal static readonly Color BubbleCriticalText = new Color(1f, 0.08f, 0.06f, 1f);
		internal static readonly Color IconWhite = new Color(1f, 1f, 1f, 0.94f);

		internal static Sprite BubbleOutlineSprite
		{
			get
			{
				EnsureBubbleSprites();
				return bubbleOutlineSprite;
			}
		}

		internal static Sprite AngularBubbleOutlineSprite
		{
			get
			{
				EnsureBubbleSprites();
				return angularBubbleOutlineSprite;
			}
		}

		/// <summary>
		/// A null image is left untouched. The Simple type without aspect preservation stretches
		/// the outline to the image rect, and disabling raycastTarget keeps the decoration from
		/// catching UI pointer events.
		/// </summary>
		internal static void ConfigureBubbleImage(Image image, Sprite sprite, Color color)
		{
			if (image == null)
			{
				return;
			}
			image.sprite = sprite;
			image.type = Image.Type.Simple;
			image.preserveAspect = false;
			image.fillCenter = false;
			image.raycastTarget = false;
			image.color = color;
		}

		/// <summary>
		/// Input is clamped to 0..1 first, so overshooting timers settle at 1; for example 0.5
		/// gives 1 - 0.5^3 = 0.875.
		/// </summary>
		internal static float EaseOutCubic(float value)
		{
			float t = Mathf.Clamp01(value);
			float invert = 1f - t;
			return 1f - invert * invert * invert;
		}

		/// <summary>
		/// Returns a per-frame interpolation fraction that is independent of frame rate: after a
		/// total of duration seconds only e^-6, about 0.25%, of the gap remains. For example,
		/// deltaTime 0.0167 and duration 0.2 give 1 - e^-0.501 ≈ 0.394. A duration of zero or less
		/// snaps with 1, and a negative deltaTime is treated as 0, giving 0.
		/// </summary>
		internal static float DampFactor(float deltaTime, float duration)
		{
			if (duration <= 0f)
			{
				return 1f;
			}
			return 1f - Mathf.Exp((-6f) * Mathf.Max(0f, deltaTime) / duration);
		}

		internal static void Shutdown()
		{
			// Each sprite is destroyed before the texture it was cut from.
			DestroySprite(ref bubbleOutlineSprite);
			DestroyTexture(ref bubbleOutlineTexture);
			DestroySprite(ref angularBubbleOutlineSprite);
			DestroyTexture(ref angularBubbleOutlineTexture);
		}

		private static void EnsureBubbleSprites()
		{
			// Only the first sprite is checked because all four fields are assigned together
			// below.
			if (bubbleOutlineSprite != null)
			{
				return;
			}
			// Each texture must exist before its sprite, since CreateSprite reads the texture's
			// size.
			bubbleOutlineTexture = CreateBubbleOutlineTexture();
			bubbleOutlineSprite = CreateSprite("DTIO_HudBubbleOutlineSprite", bubbleOutlineTexture, Vector4.zero);
			angularBubbleOutlineTexture = CreateAngularBubbleOutlineTexture();
			angularBubbleOutlineSprite = CreateSprite("DTIO_HudAngularBubbleOutlineSprite", angularBubbleOutlineTexture, Vector4.zero);
		}

		private static Texture2D CreateBubbleOutlineTexture()
		{
			// The texture is 72 pixels wider than the body, leaving room on the right for the
			// tail.
			const int width = 984;
			const int height = 216;
			const float bodyWidth = 912f;
			const float radius = 48f;
			const float stroke = 5f;
			const float mouthCenterY = 108f;
			const float mouthHalf = 40f;

			Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
			texture.name = "DTIO_HudBubbleOutline";
			texture.hideFlags = HideFlags.DontSave;
			texture.filterMode = FilterMode.Bilinear;
			texture.wrapMode = TextureWrapMode.Clamp;

			Color32[] pixels = new Color32[width * height];
			// With these values the tail runs from (909.5, 148) to the tip (981.5, 108) and back
			// to (909.5, 68), so its open ends sit inside the body's right edge.
			Vector2 tailA = new Vector2(width - 72f - stroke * 0.5f, mouthCenterY + mouthHalf);
			Vector2 tailB = new Vector2(width - stroke * 0.5f, mouthCenterY);
			Vector2 tailC = new Vector2(width - 72f - stroke * 0.5f, mouthCenterY - mouthHalf);
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					float px = x + 0.5f;
					float py = y + 0.5f;
					float outer = RoundedRectAlpha(px, py, bodyWidth, height, 0f, radius);
					// Subtracting an inner shape inset by the stroke leaves a ring 5 pixels wide;
					// the inner radius shrinks by the same amount so the corner curves stay
					// concentric.
					float inner = RoundedRectAlpha(px, py, bodyWidth, height, stroke, Mathf.Max(0f, radius - stroke));
					float alpha = Mathf.Clamp01(outer - inner);
					// Clears the body's right edge between y 67 and 149 (mouthHalf plus one pixel
					// of margin) so the tail lines join an open mouth instead of crossing a wall.
					if (px >= bodyWidth - stroke - 1f && Mathf.Abs(py - mouthCenterY) <= mouthHalf + 1f)
					{
						alpha = 0f;
					}
					Vector2 point = new Vector2(px, py);
					alpha = Mathf.Max(alpha, SegmentAlpha(point, tailA, tailB, stroke));
					alpha = Mathf.Max(alpha, SegmentAlpha(point, tailB, tailC, stroke));
					// Pixels are white with coverage stored in alpha, so Image.color alone sets
					// the visible tint.
					pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
				}
			}
			texture.SetPixels32(pixels);
			// No mipmaps are generated, and the CPU-side copy is released, so the pixels can no
			// longer be read or written after this call.
			texture.Apply(false, true);
			return texture;
		}

		private static Texture2D CreateAngularBubbleOutlineTexture()
		{
			const int width = 984;
			const int height = 216;
			const float bodyWidth = 912f;
			const float stroke = 5f;
			const float mouthCenterY = 108f;
			const float mouthHalf = 40f;

			Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
			texture.name = "DTIO_HudAngularBubbleOutline";
			texture.hideFlags = HideFlags.DontSave;
			texture.filterMode = FilterMode.Bilinear;
			texture.wrapMode = TextureWrapMode.Clamp;

			Color32[] pixels = new Color32[width * height];
			Vector2 tailA = new Vector2(width - 72f - stroke * 0.5f, mouthCenterY + mouthHalf);
			Vector2 tailB = new Vector2(width - stroke * 0.5f, mouthCenterY);
			Vector2 tailC = new Vector2(width - 72f - stroke * 0.5f, mouthCenterY - mouthHalf);
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					float px = x + 0.5f;
					float py = y + 0.5f;
					float outer = RectAlpha(px, py, bodyWidth, height, 0f);
					float inner = RectAlpha(px, py, bodyWidth, height, stroke);
					float alpha = Mathf.Clamp01(outer - inner);
					if (px >= bodyWidth - stroke - 1f && Mathf.Abs(py - mouthCenterY) <= mouthHalf + 1f)
					{
						alpha = 0f;
					}
					Vector2 point = new Vector2(px, py);
					alpha = Mathf.Max(alpha, SegmentAlpha(point, tailA, tailB, stroke));
					alpha = Mathf.Max(alpha, SegmentAlpha(point, tailB, tailC, stroke));
					pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
				}
			}
			texture.SetPixels32(pixels);
			texture.Apply(false, true);
			return texture;
		}

		/// <summary>
		/// Signed distance to a rounded box centered on (width/2, height/2) whose half extents are
		/// shrunk by inset. Coverage is 1 at least half a pixel inside the edge and 0 at least half
		/// a pixel outside, which gives a one-pixel antialiased edge.
		/// </summary>
		private static float RoundedRectAlpha(float x, float y, float width, float height, float inset, float radius)
		{
			float halfWidth = width * 0.5f - inset;
			float halfHeight = height * 0.5f - inset;
			float innerHalfWidth = Mathf.Max(0f, halfWidth - radius);
			float innerHalfHeight = Mathf.Max(0f, halfHeight - radius);
			float qx = Mathf.Abs(x - width * 0.5f) - innerHalfWidth;
			float qy = Mathf.Abs(y - height * 0.5f) - innerHalfHeight;
			float outsideX = Mathf.Max(qx, 0f);
			float outsideY = Mathf.Max(qy, 0f);
			float distance = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
			return Mathf.Clamp01(0.5f - distance);
		}

		private static float RectAlpha(float x, float y, float width, float height, float inset)
		{
			// Box distance to the rectangle spanning inset to width-inset and inset to
			// height-inset. For example, at px 2.5 the outer rect gives -2.5 (alpha 1) and the
			// inner rect with inset 5 gives 2.5 (alpha 0), so that pixel lies on the stroke.
			float distance = Mathf.Max(Mathf.Max(inset - x, x - (width - inset)), Mathf.Max(inset - y, y - (height - inset)));
			return Mathf.Clamp01(0.5f - distance);
		}

		private static float SegmentAlpha(Vector2 point, Vector2 start, Vector2 end, float strokeWidth)
		{
			Vector2 direction = end - start;
			float lengthSquared = direction.sqrMagnitude;
			// Projects the point onto the segment and clamps it to the endpoints; a zero-length
			// segment measures from its start.
			float t = lengthSquared <= 0f ? 0f : Mathf.Clamp01(Vector2.Dot(point - start, direction) / lengthSquared);
			float distance = Vector2.Distance(point, start + direction * t);
			// With a stroke of 5, pixels within 2.25 of the line are opaque and those beyond 3.25
			// are transparent.
			return Mathf.Clamp01(strokeWidth * 0.5f + 0.75f - distance);
		}

		private static Sprite CreateSprite(string name, Texture2D texture, Vector4 border)
		{
			// Centered pivot, 100 pixels per unit, a full-rect mesh and a zero border, so the
			// sprite is not nine-sliced.
			Sprite sprite = Sprite.Create(
				texture,
				new Rect(0f, 0f, texture.width, texture.height),
				new Vector2(0.5f, 0.5f),
				100f,
				0u,
				SpriteMeshType.FullRect,
				border);
			sprite.name = name;
			sprite.hideFlags = HideFlags.DontSave;
			return sprite;
		}

		private static void DestroySprite(ref Sprite sprite)
		{
			// The guard and the nulling make repeated Shutdown calls harmless and let
			// EnsureBubbleSprites detect that a rebuild is needed.
			if (sprite != null)
			{
				UnityEngine.Object.Destroy(sprite);
				sprite = null;
			}
		}

		private static void DestroyTexture(ref Texture2D texture)
		{
			if (texture != null)
			{
				UnityEngine.Object.Destroy(texture);
				texture = null;
			}
		}
	}
}
