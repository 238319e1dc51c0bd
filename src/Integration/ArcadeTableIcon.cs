/*
 * Builds one sprite from the embedded icon PNG on first use and caches it with its texture;
 * Release destroys both so the next Get rebuilds them. If decoding fails, the new texture is
 * destroyed and the exception rethrown, and nothing is cached.
 */
namespace BoozeVasya.Integration
{
	using UnityEngine;

	internal static class ArcadeTableIcon
	{
		private static Sprite icon;

		private static Texture2D texture;

		internal static Sprite Get()
		{
			if (icon)
				return icon;
			var source = new Texture2D(2, 2, TextureFormat.RGBA32, true)
			{
				name = "BV_ArcadeTableIconTexture",
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp
			};
			try
			{
				if (!source.LoadImage(AssetPaths.ReadBytes("arcade-table-icon.png"), true))
					throw new System.IO.InvalidDataException("Invalid arcade table icon.");
				icon = Sprite.Create(source, new Rect(0f, 0f, source.width, source.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
				icon.name = "BV_ArcadeTableIcon";
				// The texture is kept separately because destroying a sprite does not destroy its
				// texture.
				texture = source;
				return icon;
			}
			catch
			{
				Object.Destroy(source);
				throw;
			}
		}

		internal static void Release()
		{
			if (icon)
				Object.Destroy(icon);
			icon = null;
			if (texture)
				Object.Destroy(texture);
			texture = null;
		}
	}
}
