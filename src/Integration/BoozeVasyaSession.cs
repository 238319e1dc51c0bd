/*
 * Ties one minigame run together: the core game, its UI, audio and input. The constructor wires up
 * UI start requests and game events, then renders once; if setup throws, the UI and game are
 * disposed and the exception rethrown. Each Update polls the start key, advances the game with the
 * current direction and redraws. When a game ends, the score is recorded locally, sent to the
 * world leaderboard when one exists, and the game-over sound plays.
 */
namespace BoozeVasya.Integration
{
	using System;
	using Core;
	using UnityEngine;

	public sealed class BoozeVasyaSession : IMinigameSession
	{
		private readonly BoozeVasyaGame game = new BoozeVasyaGame();
		private readonly MinigameUI ui;
		private readonly AudioController audio;
		private readonly InputController input = new InputController();
		private readonly ScoreManager scores;
		private readonly string characterName;

		public BoozeVasyaSession(string assets, ScoreManager scores, float volume, Action<string> report)
		{
			this.scores = scores;
			// An empty name is used when there is no local player.
			characterName = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "";
			ui = new MinigameUI(assets);
			try
			{
				audio = ui.Root.AddComponent<AudioController>();
				audio.Initialize(assets, volume, report);
				ui.StartRequested += Start;
				game.Ended += Ended;
				game.Consumed += Consumed;
				ui.Render(game, scores.Best);
			}
			catch
			{
				ui.Dispose();
				game.Dispose();
				throw;
			}
		}

		private void Start()
		{
			// Start is reached both from the UI event and from the start key in Update, and
			// CanStart decides for both.
			if (!ui.CanStart(game))
				return;
			ui.ClearEffects();
			game.Start();
			audio.StartMusic();
		}

		private void Consumed(bool pancake)
		{
			audio.Consume(pancake);
			ui.Consume(pancake, game.Player.Position);
		}

		private void Ended(int score)
		{
			scores.Record(score);
			WorldLeaderboard.Instance?.SubmitResult(characterName, score);
			audio.GameOver();
		}

		public bool IsAlive => ui.IsAlive;

		public void Update(double seconds)
		{
			if (input.StartPressed)
				Start();
			game.Advance(seconds, input.Direction());
			ui.Render(game, scores.Best);
		}

		public void Dispose()
		{
			game.Ended -= Ended;
			game.Consumed -= Consumed;
			game.Dispose();
			ui.Dispose();
		}
	}
}
