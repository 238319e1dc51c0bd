/*
 * Adds a wooden backboard to the arcade table prefab, measured and textured from the prefab's own
 * mesh, and shows the top three leaderboard scores on it. Build runs once on the prefab. It bounds
 * the table in prefab space, clones tinted wood materials, adds planks, two posts and three rank
 * plates, then calls ArcadeTableDecor and adds this component. Each placed table then runs Start,
 * which creates or reuses world-space canvases over the plates. Update refreshes them at most four
 * times a second when the language or leaderboard revision changes. The static mesh, materials and
 * font are shared by all instances until ReleaseAssets.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BoozeVasya.Integration
{
    /// <summary>Деревянный задник стола-аркады с табличками трёх лучших результатов.</summary>
    public sealed class ArcadeBackboard : MonoBehaviour
    {
        /// <summary>
        /// An untinted copy of the table's wood material, handed to ArcadeTableDecor.
        /// </summary>
        private static Material? woodMaterial;
        /// <summary>
        /// Created lazily by Wood and shared by every plank.
        /// </summary>
        private static Mesh? plankMesh;
        private static Material[]? woodTones;
        private static Font? rankingFont;
        public static void Build(GameObject prefab)
        {
            // Keeps renderers that have at least one textured Custom/Piece material whose name
            // does not contain "worn", ignoring case.
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.sharedMaterials.Any(m => m && m.mainTexture &&
                    m.shader.name == "Custom/Piece" && m.name.IndexOf("worn", System.StringComparison.OrdinalIgnoreCase) < 0))
                .ToArray();
            // RegisterTable catches this exception, and ArcadeTable.Register then never adds the
            // piece.
            if (renderers.Length == 0) throw new System.InvalidOperationException("Table mesh not found");
            Bounds local = new();
            bool first = true;
            foreach (MeshRenderer renderer in renderers)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign for x, y and z. For example i=5 (binary 101)
                // gives the corner (+x, −y, +z). Each of the 8 corners goes through world space
                // into prefab space, so rotated or scaled child meshes are bounded correctly.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    point = prefab.transform.InverseTransformPoint(renderer.transform.TransformPoint(point));
                    // The first corner seeds the bounds; a default Bounds would wrongly include
                    // the origin.
                    if (first)
                    {
                        local = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else local.Encapsulate(point);
                }
            }
            // Takes the first textured material across all matched renderers, which need not be
            // the Custom/Piece material that qualified them.
            Material source = renderers.SelectMany(r => r.sharedMaterials).First(m => m && m.mainTexture);
            woodMaterial = new Material(source) { name = "BV_BackboardWood" };
            woodTones = new Material[4];
            // Tones 0–2 vary slightly for planks and posts; tone 3 (0.8) is the darker shade for
            // rank plates.
            float[] brightness = { 0.94f, 1f, 1.025f, 0.8f };
            for (int t = 0; t < woodTones.Length; t++)
            {
                woodTones[t] = new Material(source) { name = "BV_RusticWood_" + t };
                // Multiplying a Color also scales alpha, so the alpha is restored afterwards.
                if (source.HasProperty("_Color"))
                {
                    Color color = source.GetColor("_Color");
                    float alpha = color.a;
                    color *= brightness[t];
                    color.a = alpha;
                    woodTones[t].SetColor("_Color", color);
                }
            }
            RusticWoodMesh.Surface[] surfaces = RusticWoodMesh.TableSurfaces(prefab.transform, renderers, source, local.max.y);

            // Width is 93% of the table's width with a 1.5 floor. A 2.0-wide table gives 1.86; a
            // 1.4-wide table gives 1.5.
            float width = Mathf.Max(1.5f, local.size.x * 0.93f);
            float top = local.max.y;
            // Sets the board 0.06 inside the table's rear edge.
            float back = local.max.z - 0.06f;
            GameObject frame = new GameObject("BV_Backboard");
            frame.layer = prefab.layer;
            frame.transform.SetParent(prefab.transform, false);
            frame.transform.localPosition = new Vector3(local.center.x, top, back);

            // Per-plank jitter: side shifts x, y, z and height; pitch tilts each plank around z in
            // degrees. For plank 0, y = 0.16 + (−0.004 × 0.30) = 0.1588 and height = 0.235 −
            // 0.0024 = 0.2326.
            float[] side = { -0.008f, 0.006f, -0.004f, 0.01f, -0.003f };
            float[] pitch = { -0.35f, 0.28f, -0.22f, 0.32f, -0.16f };
            for (int i = 0; i < 5; i++)
                RoughWood("BackPlank", frame.transform,
                    new Vector3(side[i], 0.16f + i * 0.25f + side[(i + 2) % 5] * 0.30f, 0.04f + side[i] * 0.30f),
                    new Vector3(width - Mathf.Abs(side[i]), 0.235f + side[i] * 0.30f, 0.08f), woodTones[i % 3], prefab.layer,
                    surfaces[i % surfaces.Length], i)
                .transform.localRotation = Quaternion.Euler(0, 0, pitch[i]);

            // Arguments are evaluated left to right, so the left post uses surface 0 with variant
            // 6, and the right post uses surface 1 with variant 7.
            int surface = 0; // стойки по краям задника
            foreach (float x in new[] { -width / 2f, width / 2f })
                RoughWood("Post", frame.transform, new Vector3(x, 0.53f, 0.055f),
                    new Vector3(0.09f, 1.46f, 0.13f), woodTones[0], prefab.layer, surfaces[surface++ % surfaces.Length], 5 + surface);

            // Таблички рангов.
            for (int i = 0; i < 3; i++) RoughWood("RankPlate_" + i, frame.transform, new Vector3(0f, 0.88f - i * 0.31f, -0.08f), new Vector3(width * 0.88f, 0.255f, 0.075f), woodTones[3],
                prefab.layer, surfaces[(i + 1) % surfaces.Length], 10 + i);

            ArcadeTableDecor.Build(prefab, local, woodMaterial);
            // The component is added to the prefab, so every placed table gets its own Start and
            // Update.
            prefab.AddComponent<ArcadeBackboard>().enabled = true;
        }

        /// <summary>Освобождает общие меши, материалы и шрифт задника.</summary>
        public static void ReleaseAssets()
        {
            RusticWoodMesh.Release();
            // Destroys objects that every built table shares.
            if (woodTones != null) foreach (Material tone in woodTones) if (tone) Destroy(tone);
            woodTones = null;
            if (woodMaterial) Destroy(woodMaterial);
            woodMaterial = null;
            if (plankMesh) Destroy(plankMesh);
            plankMesh = null;
            if (rankingFont) Destroy(rankingFont);
            rankingFont = null;
        }

        /// <summary>
        /// Builds a board through Wood, then replaces the shared cube mesh with a RusticWoodMesh
        /// made for this scale, surface and variant.
        /// </summary>
        private static GameObject RoughWood(string name, Transform parent, Vector3 position, Vector3 scale, Material material, int layer, RusticWoodMesh.Surface surface, int variant)
        {
            GameObject board = Wood(name, parent, position, scale, material, layer);
            board.GetComponent<MeshFilter>().sharedMesh = RusticWoodMesh.Create(scale, surface, variant);
            return board;
        }

        /// <summary>
        /// Creates a cube primitive, scales it and parents it to parent. Its mesh becomes a shared
        /// copy with opaque black vertex colours.
        /// </summary>
        internal static GameObject Wood(string name, Transform parent, Vector3 position, Vector3 scale, Material material, int layer)
        {
            GameObject plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plank.name = name;
            plank.layer = layer;
            plank.transform.SetParent(parent, false);
            plank.transform.localPosition = position;
            plank.transform.localScale = scale;
            MeshFilter shape = plank.GetComponent<MeshFilter>();
            // Only the first call makes the copy; later planks reuse it, so changing it affects
            // all of them.
            if (!plankMesh)
            {
                // Один меш с нулевым цветом вершин на всех планках.
                plankMesh = Object.Instantiate(shape.sharedMesh);
                plankMesh.name = "BV_PlankMesh";
                plankMesh.colors = Enumerable.Repeat(new Color(0f, 0f, 0f, 1f), plankMesh.vertexCount).ToArray();
            }
            shape.sharedMesh = plankMesh;
            plank.GetComponent<Renderer>().sharedMaterial = material;
            return plank;
        }

        /// <summary>
        /// Stays null until Start completes, which keeps Update idle on headless or when the frame
        /// is missing.
        /// </summary>
        private Text[]? labels;

        private void Start()
        {
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            // Уже существующие тексты табличек используются повторно,
            // недостающие собираются заново.
            Transform frame = transform.Find("BV_Backboard");
            // Without the backboard, labels stays null and the component does nothing.
            if (!frame) return;
            if (!rankingFont)
            {
                // Своя копия шрифта для строк рангов.
                rankingFont = Object.Instantiate(Jotunn.Managers.GUIManager.Instance.AveriaSerifBold);
                rankingFont.name = "BV_RankingFont";
            }
            labels = new Text[3];
            for (int i = 0; i < 3; i++)
            {
                Transform plate = frame.Find("RankPlate_" + i);
                // Reusing children by name stops Start from stacking duplicate canvases when they
                // already exist.
                Transform existing = frame.Find("RankText_" + i);
                GameObject host = existing
                    ? existing.gameObject
                    : new GameObject("RankText_" + i, typeof(RectTransform), typeof(Canvas));
                host.layer = gameObject.layer;
                host.transform.SetParent(frame, false);
                // Холст масштаба 0.003 перед табличкой, высота строки 72 при кегле 40.
                host.transform.localPosition = new Vector3(0f, plate.localPosition.y,
                    plate.localPosition.z - plate.localScale.z * 0.5f - 0.05f);
                host.transform.localScale = Vector3.one * 0.003f;
                ((RectTransform)host.transform).sizeDelta = new Vector2(plate.localScale.x / 0.003f - 24f, 72f);
                Canvas canvas = host.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                CanvasScaler scaler = host.GetComponent<CanvasScaler>();
                if (!scaler) scaler = host.AddComponent<CanvasScaler>();
                scaler.dynamicPixelsPerUnit = 2;
                canvas.scaleFactor = 2;
                Transform labelRoot = host.transform.Find("Text");
                GameObject labelHost = labelRoot
                    ? labelRoot.gameObject
                    : new GameObject("Text", typeof(RectTransform), typeof(Text));
                labelHost.transform.SetParent(host.transform, false);
                RectTransform rect = (RectTransform)labelHost.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                Text text = labelHost.GetComponent<Text>();
                text.font = rankingFont;
                text.fontSize = 40;
                text.resizeTextForBestFit = false;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = new Color(0.95f, 0.84f, 0.56f);
                text.supportRichText = false;
                text.raycastTarget = false;
                // Overflow lets preferredWidth report the full string width, which SetLabel then
                // shrinks to fit.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                labels[i] = text;
            }
            Refresh();
        }

        /// <summary>
        /// Scale is min(1, (plateWidth − 8) / preferredWidth). For a 521.6 plate and a 700-wide
        /// string, scale ≈ 0.734. The size is then divided by the scale, so the shrunken rect still
        /// spans the plate. Max(1, …) avoids dividing by zero for empty text.
        /// </summary>
        private static void SetLabel(Text text, string value)
        {
            text.text = value;
            RectTransform rect = text.rectTransform;
            float plateWidth = ((RectTransform)rect.parent).rect.width;
            // Сжимает строку, чтобы она не выходила за края таблички.
            float scale = Mathf.Min(1f, (plateWidth - 8f) / Mathf.Max(1f, text.preferredWidth));
            rect.localScale = Vector3.one * scale;
            rect.sizeDelta = new Vector2(plateWidth / scale, 72f / scale);
        }

        /// <summary>
        /// −1 also stands for no leaderboard, matching what Refresh stores in that case.
        /// </summary>
        private int revision = -1;
        private string? language;
        private float nextRefresh;

        /// <summary>Раз в четверть секунды перерисовывает таблички при смене языка
        /// или ревизии таблицы лидеров.</summary>
        private void Update()
        {
            // Unscaled time keeps the throttle running while the time scale is zero.
            if (labels == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            // Without a leaderboard instance, only a language change triggers a refresh.
            if (language != ModText.Language ||
                (WorldLeaderboard.Instance && revision != WorldLeaderboard.Instance.Revision)) Refresh();
        }

        private void Refresh()
        {
            language = ModText.Language;
            WorldLeaderboard? shared = WorldLeaderboard.Instance;
            revision = shared ? shared.Revision : -1;
            for (int i = 0; i < 3; i++)
            {
                // With fewer than three entries, the remaining plates show a placeholder with
                // their 1-based rank.
                System.Collections.Generic.IReadOnlyList<Core.RankedScore>? entries = shared ? shared.Ranking.Entries : null;
                SetLabel(labels![i],
                    entries != null && i < entries.Count
                        ? ModText.Format("bv_rank_entry", i + 1, entries[i].Name, entries[i].Score)
                        : ModText.Format("bv_rank_empty", i + 1));
            }
        }
    }
}
