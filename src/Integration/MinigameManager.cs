/*
 * Keeps at most one minigame session open for the local player and stops the game world from
 * reacting while it runs. Open checks that the player can take input, blocks Jotunn GUI input,
 * mutes the game music and builds the session. Update closes the session when the player dies,
 * teleports or changes, when the network is gone, when the session ends, or when close is pressed.
 * Harmony patches make TakeInput return false for the local player while a session is open, and
 * close it on local death and on ZNet teardown.
 */
namespace BoozeVasya.Integration
{
	using System;
	using System.Reflection;
	using HarmonyLib;
	using Jotunn.Managers;
	using UnityEngine;
	using UnityEngine.SceneManagement;

	public sealed class MinigameManager : IDisposable
	{
		private static readonly Func<Player, bool> PlayerCanTakeInput = (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), AccessTools.Method(typeof(Player), "TakeInput"));
		private static readonly FieldInfo JotunnBlocked = AccessTools.Field(typeof(GUIManager), "InputBlocked");
		private IMinigameSession session;
		private Player owner;
		private bool blocked;
		private ValheimMusicMute musicMute;
		private int closedFrame = -1;
		private readonly InputController input = new InputController();
		private readonly Action<Exception> report;

		public bool IsOpen => session != null;
		/// <summary>
		/// Also stays true during the frame in which a session was closed.
		/// </summary>
		public bool SuppressMenu => IsOpen || (closedFrame == Time.frameCount);

		public MinigameManager(Action<Exception> report)
		{
			this.report = report;
			SceneManager.activeSceneChanged += OnSceneChanged;
		}

		public bool Open(Func<IMinigameSession> factory)
		{
			var player = Player.m_localPlayer;
			// IsOpen is false at this point, so the TakeInput patch lets the call through and the
			// check reflects the game's own state.
			if (IsOpen || !player || player.IsDead() || player.IsTeleporting() || !GUIManager.CustomGUIFront || (bool)JotunnBlocked.GetValue(null) || !PlayerCanTakeInput(player))
				return false;
			owner = player;
			try
			{
				GUIManager.BlockInput(true);
				// blocked is set only after BlockInput succeeds, so Close releases only a block
				// that was taken. If the factory throws, Close undoes the partial setup.
				blocked = true;
				musicMute = new ValheimMusicMute();
				session = factory();
				// Zeroes the character's controls so it stops any movement held when the session
				// opened.
				player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
				return true;
			}
			catch (Exception ex)
			{
				Close();
				report(ex);
				return false;
			}
		}

		public void Update()
		{
			if (!IsOpen)
				return;
			if (!owner || owner != Player.m_localPlayer || owner.IsDead() || owner.IsTeleporting() || !ZNet.instance || !session.IsAlive || input.ClosePressed)
			{
				Close();
				return;
			}
			try
			{
				RefreshMusicMute();
				// Uses unscaled time so the session keeps running regardless of Time.timeScale.
				session.Update(Time.unscaledDeltaTime);
			}
			catch (Exception ex)
			{
				Close();
				report(ex);
			}
		}

		internal void RefreshMusicMute()
		{
			musicMute?.Refresh();
		}

		public void Close()
		{
			if (session != null || blocked)
				closedFrame = Time.frameCount;
			// The session is cleared before Dispose, so a nested Close sees it as already closed.
			// The nested finally blocks still remove the music mute and the input block if Dispose
			// throws.
			var finish = session;
			session = null;
			owner = null;
			try { finish?.Dispose(); }
			catch (Exception ex) { report(ex); }
			finally
			{
				try { musicMute?.Dispose(); }
				finally
				{
					musicMute = null;
					if (blocked)
					{
						blocked = false;
						GUIManager.BlockInput(false);
					}
				}
			}
		}

		private void OnSceneChanged(Scene previous, Scene next)
		{
			Close();
		}

		public void Dispose()
		{
			Close();
			SceneManager.activeSceneChanged -= OnSceneChanged;
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
	internal static class PlayerInputPatch
	{
		private static bool Prefix(Player __instance, ref bool __result)
		{
			if (BoozeVasyaPlugin.Manager?.IsOpen != true || __instance != Player.m_localPlayer)
				return true;
			// Returning false skips the original method and forces the result to false.
			__result = false;
			return false;
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
	internal static class PlayerDeathPatch
	{
		private static void Prefix(Player __instance)
		{
			if (__instance == Player.m_localPlayer)
				BoozeVasyaPlugin.Manager?.Close();
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")]
	internal static class NetworkDestroyedPatch
	{
		private static void Prefix() => BoozeVasyaPlugin.Manager?.Close();
	}
}
