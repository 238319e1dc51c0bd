/*
 * Gives access to packaged assets in several ways. It reads embedded resources by name, copies
 * audio out to a disk cache for loaders that need a file path, finds loose files in or beside an
 * assets folder, and lists localization JSON files in the plugin folders.
 */
namespace BoozeVasya.Integration
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;

	public static class AssetPaths
	{
		// Embedded resources avoid platform-specific packaged path metadata.
		public static byte[] ReadBytes(string name)
		{
			// The resource name is the prefix plus the name, so "gulp.wav" must be embedded as
			// "BoozeVasya.Assets.gulp.wav".
			using (var stream = typeof(AssetPaths).Assembly.GetManifestResourceStream("BoozeVasya.Assets." + name))
			{
				if (stream == null)
					throw new FileNotFoundException("Missing embedded BoozeVasya resource: " + name, name);
				using (var output = new MemoryStream())
				{
					stream.CopyTo(output);
					return output.ToArray();
				}
			}
		}

		// Stage embedded bytes under track-specific, content-addressed names
		// so a stale file cannot satisfy the wrong cue.
		public static string CacheAudio(string name, string directory)
		{
			var data = ReadBytes(name);
			string hash;
			using (var sha = SHA256.Create())
				hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			Directory.CreateDirectory(directory);
			var path = Path.Combine(directory, Path.GetFileNameWithoutExtension(name) + "-" + hash + Path.GetExtension(name));
			// An existing file is reused only when both its length and its hash match. Checking
			// the length first skips hashing a file of the wrong size.
			if (ValidCache(path, data.Length, hash))
				return path;
			// Each writer gets its own temporary name, and the file is complete before it is moved
			// into place, so the final path never shows a partial write.
			var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllBytes(staging, data);
				try
				{
					if (File.Exists(path))
						File.Replace(staging, path, null);
					else
						File.Move(staging, path);
				}
				catch (IOException)
				{
					// A concurrent player may have committed the exact same verified
					// content between the zero-length Exists test and replacement.
					if (!ValidCache(path, data.Length, hash))
						throw;
				}
			}
			finally
			{
				// The staging file is removed on every path, including when Replace or Move
				// failed.
				if (File.Exists(staging))
					File.Delete(staging);
			}
			return path;
		}

		private static bool ValidCache(string path, int size, string hash)
		{
			if (!File.Exists(path) || new FileInfo(path).Length != size)
				return false;
			using (var stream = File.OpenRead(path))
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == hash;
		}

		/// <summary>
		/// Tries the name inside the assets folder, then in that folder's parent directory, and
		/// throws listing both paths it checked.
		/// </summary>
		public static string Resolve(string assets, string name)
		{
			var local = Path.Combine(assets, name);
			if (File.Exists(local))
				return local;
			var directory = Path.GetDirectoryName(Path.GetFullPath(assets));
			var plugin = Path.Combine(directory, name);
			if (File.Exists(plugin))
				return plugin;
			throw new FileNotFoundException("Missing BoozeVasya resource. Searched: " + local + "; " + plugin, name);
		}

		// manifest.json and provenance.json are deliberately not addon packs.
		public static IEnumerable<string> LocalizationFiles(string pluginDirectory)
		{
			// Searches the four folders in this order, skipping any that are absent. As an
			// iterator, nothing is read until the caller enumerates it.
			var root = Path.GetFullPath(pluginDirectory);
			var candidates = new[]
			{
				root,
				Path.Combine(root, "assets"),
				Path.Combine(root, "assets", "localization"),
				Path.Combine(root, "localization")
			};
			foreach (var directory in candidates)
			{
				if (!Directory.Exists(directory))
					continue;
				foreach (var file in Directory.GetFiles(directory, "*.json"))
				{
					var name = Path.GetFileNameWithoutExtension(file);
					if (!name.Equals("manifest", StringComparison.OrdinalIgnoreCase) && !name.Equals("provenance", StringComparison.OrdinalIgnoreCase))
						yield return file;
				}
			}
		}
	}
}
