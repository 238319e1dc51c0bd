/*
 * Decorates a table prefab with four props copied from existing game items and a small wooden
 * photo frame, all placed relative to the tabletop's bounds. Build runs on the prefab and adds
 * this component, so each spawned instance later runs Start to put a portrait on a world-space
 * canvas inside the frame. The portrait texture is decoded once into a static field that every
 * instance shares, until ReleaseAssets destroys it. Item copies only the meshes and materials of a
 * source prefab and scales them to a target height.
 */
namespace BoozeVasya.Integration
{
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;
	using Jotunn.Managers;

	public sealed class ArcadeTableDecor : MonoBehaviour
	{
		/// <summary>
		/// Shared by every table instance; null until the first Start that finds a frame, and set
		/// back to null by ReleaseAssets.
		/// </summary>
		private static Texture2D portrait;

		/// <summary>
		/// Positions are fractions of the tabletop size, so a table 2 units wide centred at x 0
		/// puts Cup_Left at x -0.48. The decor root keeps an identity local transform under the
		/// prefab, so the bounds must be given in the prefab's local space.
		/// </summary>
		public static void Build(GameObject prefab, Bounds tabletop, Material wood)
		{
			var root = new GameObject("BV_TableDecor");
			root.layer = prefab.layer;
			root.transform.SetParent(prefab.transform, false);
			var center = tabletop.center.x;
			var z = tabletop.center.z;
			var top = tabletop.max.y + 0.008f;
			var width = tabletop.size.x;
			var depth = tabletop.size.z;
			Item("Cup_Left", "Tankard", root.transform, new Vector3(center - width * 0.24f, top, z - depth * 0.24f), -32f, 0.20f);
			Item("Cup_Right", "Tankard", root.transform, new Vector3(center + width * 0.22f, top, z + depth * 0.12f), 47f, 0.20f);
			Item("Mead_Amber", "MeadTasty", root.transform, new Vector3(center + width * 0.35f, top, z - depth * 0.07f), -17f, 0.26f);
			Item("Mead_Health", "MeadHealthMinor", root.transform, new Vector3(center + width * 0.32f, top, z + depth * 0.23f), 21f, 0.24f);

			var frame = new GameObject("VasyaPhotoFrame");
			frame.layer = prefab.layer;
			frame.transform.SetParent(root.transform, false);
			frame.transform.localPosition = new Vector3(center - width * 0.34f, top + 0.24f, z + depth * 0.2f);
			frame.transform.localRotation = Quaternion.Euler(9f, -12f, -3f);
			FrameWood("PhotoBack", frame.transform, new Vector3(0f, 0f, 0.012f), new Vector3(0.38f, 0.46f, 0.022f), wood, prefab.layer);
			// Sides at x ±0.1725 with thickness 0.035 reach out to ±0.19, half the 0.38 back
			// width; edges at y ±0.2125 reach ±0.23, half the 0.46 height. That leaves an inner
			// opening of 0.31 by 0.39, the size Start gives the portrait canvas.
			foreach (var side in new[] { -1f, 1f })
			{
				FrameWood("FrameSide", frame.transform, new Vector3(side * 0.1725f, 0f, 0f), new Vector3(0.035f, 0.46f, 0.035f), wood, prefab.layer);
				FrameWood("FrameEdge", frame.transform, new Vector3(0f, side * 0.2125f, 0f), new Vector3(0.38f, 0.035f, 0.035f), wood, prefab.layer);
			}
			FrameWood("PhotoStand", frame.transform, new Vector3(0f, -0.12f, 0.105f), new Vector3(0.035f, 0.25f, 0.035f), wood, prefab.layer).transform.localRotation = Quaternion.Euler(-25f, 0f, 0f);
			// Start finds the frame by the path BV_TableDecor/VasyaPhotoFrame, so the names given
			// above must not change.
			prefab.AddComponent<ArcadeTableDecor>();
		}

		/// <summary>
		/// The part returned by ArcadeBackboard.Wood must carry a Collider, which is switched off
		/// so the frame pieces do not block anything.
		/// </summary>
		private static GameObject FrameWood(string name, Transform parent, Vector3 p, Vector3 size, Material material, int layer)
		{
			var part = ArcadeBackboard.Wood(name, parent, p, size, material, layer);
			part.GetComponent<Collider>().enabled = false;
			return part;
		}

		/// <summary>
		/// Throws if the source prefab is missing or has no usable mesh. The mesh root is taken
		/// from the child "model", then "attach", then the prefab itself.
		/// </summary>
		private static void Item(string name, string prefabName, Transform parent, Vector3 position, float yaw, float height)
		{
			var source = PrefabManager.Instance.GetPrefab(prefabName);
			if (!source)
				throw new System.InvalidOperationException("Missing tabletop decoration: " + prefabName);
			var model = source.transform.Find("model");
			if (!model)
				model = source.transform.Find("attach");
			if (!model)
				model = source.transform;
			// A renderer that belongs to any LOD group is kept only when it is in that group's
			// first (most detailed) level. Renderers outside every LOD group are always kept.
			var lodRenderers = new HashSet<Renderer>();
			var highest = new HashSet<Renderer>();
			foreach (var group in source.GetComponentsInChildren<LODGroup>(true))
			{
				var lods = group.GetLODs();
				foreach (var lod in lods)
					foreach (var renderer in lod.renderers)
						lodRenderers.Add(renderer);
				if (lods.Length > 0)
					foreach (var renderer in lods[0].renderers)
						highest.Add(renderer);
			}

			var renderers = model.GetComponentsInChildren<MeshRenderer>(true).Where(r => (!lodRenderers.Contains(r) || highest.Contains(r)) && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh).ToArray();
			if (renderers.Length == 0)
				throw new System.InvalidOperationException("No static decoration mesh: " + prefabName);

			var root = new GameObject(name);
			root.layer = parent.gameObject.layer;
			root.transform.SetParent(parent, false);
			root.transform.localPosition = position;
			root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
			var visual = new GameObject("Visual");
			visual.layer = root.layer;
			visual.transform.SetParent(root.transform, false);
			var bounds = new Bounds();
			var first = true;
			foreach (var renderer in renderers)
			{
				var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
				// Maps the renderer's space into the source prefab's root space, so the copied
				// pieces keep their layout relative to one another. The matrix is then split into
				// position, rotation and lossy scale.
				var matrix = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
				var piece = new GameObject(renderer.name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = root.layer };
				piece.transform.SetParent(visual.transform, false);
				piece.transform.localPosition = matrix.GetColumn(3);
				piece.transform.localRotation = matrix.rotation;
				piece.transform.localScale = matrix.lossyScale;
				piece.GetComponent<MeshFilter>().sharedMesh = mesh;
				var output = piece.GetComponent<MeshRenderer>();
				output.sharedMaterials = renderer.sharedMaterials;
				output.shadowCastingMode = renderer.shadowCastingMode;
				output.receiveShadows = renderer.receiveShadows;
				// Each corner index sets one axis per bit. For example, corner 5 (binary 101)
				// gives (+1, -1, +1) times the extents. The transformed corners build bounds that
				// cover every piece.
				for (var corner = 0; corner < 8; corner++)
				{
					var point = matrix.MultiplyPoint3x4(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
					if (first)
					{
						bounds = new Bounds(point, Vector3.zero);
						first = false;
					}
					else
					{
						bounds.Encapsulate(point);
					}
				}
			}

			// Scales the visual to the requested height. A mesh 0.5 tall with height 0.20 gets
			// scale 0.4. The 0.001 floor keeps a flat mesh from dividing by zero.
			var scale = height / Mathf.Max(0.001f, bounds.size.y);
			visual.transform.localScale = Vector3.one * scale;
			// The offset is multiplied by scale because the visual's own scale does not affect its
			// own position. This centres the model in x and z and puts its lowest point on the
			// item origin; a bounds min y of 0.1 at scale 0.4 lowers the visual by 0.04.
			visual.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;
		}

		private void Start()
		{
			if (GUIManager.IsHeadless())
				return;
			var frame = transform.Find("BV_TableDecor/VasyaPhotoFrame");
			if (!frame)
				return;
			if (!portrait)
			{
				// Decoded only for the first instance; later instances reuse the static texture.
				var photo = new Texture2D(2, 2, TextureFormat.RGBA32, true)
				{
					name = "BV_VasyaPhotograph",
					wrapMode = TextureWrapMode.Clamp,
					filterMode = FilterMode.Bilinear
				};
				if (!photo.LoadImage(AssetPaths.ReadBytes("vasya-fan-photo.png"), true))
					throw new System.IO.IOException("Vasya photograph could not be loaded");
				portrait = photo;
			}
			var plane = frame.Find("VasyaPhotograph");
			// Existing holder and portrait children are reused, so running Start again does not
			// add duplicates.
			var holder = plane ? plane.gameObject : new GameObject("VasyaPhotograph", typeof(RectTransform), typeof(Canvas));
			holder.layer = gameObject.layer;
			holder.transform.SetParent(frame, false);
			// At scale 0.001 the 310×390 canvas spans 0.31×0.39 units, which matches the frame's
			// inner opening. A z of -0.035 places it in front of the bars' front faces at -0.0175.
			holder.transform.localPosition = new Vector3(-0.008f, 0f, -0.035f);
			holder.transform.localScale = Vector3.one * 0.001f;
			holder.transform.localRotation = Quaternion.identity;
			var rect = holder.GetComponent<RectTransform>();
			rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
			rect.sizeDelta = new Vector2(310f, 390f);
			var canvas = holder.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.WorldSpace;
			var oldImage = holder.GetComponent<Image>();
			if (oldImage)
			{
				// Destroy takes effect only at the end of the frame, so the image is disabled
				// first to keep it from drawing until then.
				oldImage.enabled = false;
				Object.Destroy(oldImage);
			}
			var image = holder.transform.Find("VasyaPortrait");
			var picture = image ? image.gameObject : new GameObject("VasyaPortrait", typeof(RectTransform), typeof(RawImage));
			picture.transform.SetParent(holder.transform, false);
			var imageRect = picture.GetComponent<RectTransform>();
			imageRect.pivot = imageRect.anchorMax = imageRect.anchorMin = new Vector2(0.5f, 0.5f);
			imageRect.anchoredPosition3D = Vector3.zero;
			imageRect.localRotation = Quaternion.identity;
			imageRect.localScale = Vector3.one;
			// Fits the texture inside the canvas while keeping its aspect ratio. A 620×1000 image
			// gives fit = min(0.5, 0.39) = 0.39, so it is drawn at 241.8×390.
			var fit = Mathf.Min(310f / portrait.width, 390f / portrait.height);
			imageRect.sizeDelta = new Vector2(portrait.width * fit, portrait.height * fit);
			var output = picture.GetComponent<RawImage>();
			output.texture = portrait;
			output.raycastTarget = false;
			// A tint below white darkens the photo.
			output.color = new Color(0.62f, 0.59f, 0.54f, 1f);
		}

		/// <summary>
		/// Clearing the field makes the next Start that finds a frame decode the image again.
		/// </summary>
		public static void ReleaseAssets()
		{
			if (portrait)
				Destroy(portrait);
			portrait = null;
		}
	}
}
