/*
 * Registers the arcade table as a hammer piece cloned from the game's piece_table, and makes it
 * open the minigame when used. Register runs once vanilla prefabs are available. It builds the
 * backboard onto the cloned prefab before adding this component and handing the piece to Jotunn.
 * The hover and interaction members implement the game's Hoverable and Interactable. Only a plain
 * press by the local player opens the game.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BoozeVasya.Integration
{
    /// <summary>Построенный молотком стол-аркада; взаимодействие только для локального игрока.</summary>
    public sealed class ArcadeTable : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "BV_ArcadeTable";

        public static void Register()
        {
            // The "$" tokens are resolved by the game's localization. No icon is built on headless
            // servers.
            CustomPiece piece = new CustomPiece(PrefabName, "piece_table", new PieceConfig
            {
                Name = "$bv_table_name",
                Description = "$bv_table_description",
                PieceTable = "Hammer",
                Category = "Furniture",
                Icon = GUIManager.IsHeadless() ? null : ArcadeTableIcon.Get(),
                Requirements = new[] { new RequirementConfig("Wood", 10) }
            });
            // If Build throws, neither this component nor the piece is added.
            ArcadeBackboard.Build(piece.PiecePrefab);
            piece.PiecePrefab.AddComponent<ArcadeTable>();
            PieceManager.Instance.AddPiece(piece);
        }

        public float GetHoverOffset() => 0f;
        public string GetHoverName() => ModText.Get("bv_table_name");
        /// <summary>
        /// Localize resolves any "$" tokens left in the formatted string.
        /// </summary>
        public string GetHoverText() => Localization.instance.Localize(
            ModText.Format("bv_table_hover", GetHoverName(), ModText.Get("bv_table_play")));

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-repeat events and other players are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            // Returns true only if the plugin exists and its manager accepted the open request.
            return BoozeVasyaPlugin.Instance && BoozeVasyaPlugin.Instance.OpenGame();
        }

        /// <summary>
        /// Using an item on the table does nothing.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
