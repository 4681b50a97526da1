using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Coastal;

/// <summary>
/// The user-supplied launch boundary. Coastal prepares its own activation
/// before launching the game and removes it again once the session is over.
/// </summary>
internal static class GameSession
{
	static readonly string StateFile = Path.Combine(Settings.Folder, "game-session.json");

	record State(string Token, DateTime StartedUtc, int GamePid = 0);

	static State? Read()
	{
		try
		{
			return File.Exists(StateFile)
				? System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile))
				: null;
		}
		catch (IOException) { return null; }
		catch (System.Text.Json.JsonException) { return null; }
	}

	static void Write(State state)
	{
		Directory.CreateDirectory(Settings.Folder);
		var temp = StateFile + ".tmp";
		File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(state));
		// Writing a temp file and then replacing the state means a reader sees either the old or
		// the new state, never a partial file.
		File.Move(temp, StateFile, true);
	}

	/// <summary>Recover stale state before opening the control window.</summary>
	public static void CleanupIdle()
	{
		using var startup = new Mutex(false, @"Local\CoastalGameSessionStart");
		// The abandoned exception still grants ownership, so the release in finally stays valid.
		try { startup.WaitOne(); }
		catch (AbandonedMutexException) { }

		try
		{
			if (HomeInstaller.GameRunning()) return;

			var stale = Read();
			// A watcher may write its PID after launching Minecraft. Leave a
			// recent no-PID session to that watcher or its timeout cleanup.
			if (stale is { GamePid: 0 } && DateTime.UtcNow - stale.StartedUtc < TimeSpan.FromSeconds(120))
				return;

			HomeInstaller.Deactivate();
			// A profile without video settings puts back every value Coastal wrote that is unchanged.
			PerformanceSettings.Apply(new HudProfile());
			CosmeticPack.Cleanup(Path.Combine(HomeInstaller.Locations().Storage,
				"resource_packs", "CoastalClientHome"));
			if (File.Exists(StateFile)) File.Delete(StateFile);
		}
		finally { startup.ReleaseMutex(); }
	}

	/// <summary>Activate and launch the game. The watcher owns exit cleanup.</summary>
	public static void Start()
	{
		using var startup = new Mutex(false, @"Local\CoastalGameSessionStart");
		try
		{
			// Start fails at once instead of waiting behind another start or cleanup.
			if (!startup.WaitOne(0)) throw new IOException("Coastal is already starting Minecraft.");
		}
		catch (AbandonedMutexException) { }

		try
		{
			if (HomeInstaller.GameRunning())
				throw new IOException("Minecraft is already open. Close it, then launch it here to use Coastal.");

			var previous = Read();
			if (previous is { GamePid: 0 } &&
			    DateTime.UtcNow - previous.StartedUtc < TimeSpan.FromSeconds(120))
				throw new IOException("Minecraft is still starting. Please wait a moment.");

			HomeInstaller.Deactivate();
			CosmeticPack.Cleanup(Path.Combine(HomeInstaller.Locations().Storage,
				"resource_packs", "CoastalClientHome"));
			if (File.Exists(StateFile)) File.Delete(StateFile);
			var session = new State(Guid.NewGuid().ToString("N"), DateTime.UtcNow);
			Write(session);

			try
			{
				ResourcePacks.Apply();
				var gameplay = GameplaySettings.Load();
				PerformanceSettings.Apply(gameplay.Profiles[gameplay.Active]);
				HomeInstaller.Install(true);
				var packRoot = Path.Combine(HomeInstaller.Locations().Storage,
					"resource_packs", "CoastalClientHome");
				CrosshairPack.Prepare(packRoot);
				ClientCosmetics.Refresh().GetAwaiter().GetResult();
				CosmeticPack.Prepare(packRoot);
				HudAppearancePack.Prepare(packRoot, gameplay.Profiles[gameplay.Active]);

				var watcher = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CoastalClient.exe"),
					"--watch-session " + session.Token)
				{
					UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
				};
				(Process.Start(watcher) ?? throw new IOException("Could not start session cleanup.")).Dispose();
				Process.Start(new ProcessStartInfo("explorer.exe",
						@"shell:AppsFolder\Microsoft.MinecraftUWP_8wekyb3d8bbwe!Game")
					{ UseShellExecute = true });
			}
			catch
			{
				if (!HomeInstaller.GameRunning())
				{
					HomeInstaller.Deactivate();
					// The new session's state is removed as well, so the next launch is not
					// refused as still starting.
					File.Delete(StateFile);
				}
				throw;
			}
		}
		finally { startup.ReleaseMutex(); }
	}

	/// <summary>
	/// Wait for this exact session's process, then restore normal Minecraft.
	/// The PID and launch-time binding prevent Coastal settings from being
	/// reused after the game closes or by an unrelated Minecraft instance.
	/// </summary>
	public static int Watch(string token)
	{
		using var watcherMutex = new Mutex(false, @"Local\CoastalGameWatcher-" + token);
		try
		{
			// Only one watcher per token runs; a second one exits with 0.
			if (!watcherMutex.WaitOne(0)) return 0;
		}
		catch (AbandonedMutexException) { }

		try
		{
			var session = Read();
			if (session?.Token != token) return 0;

			int pid = 0;
			if (session.GamePid > 0)
			{
				try
				{
					using var existing = Process.GetProcessById(session.GamePid);
					// Accept only a process that started between 5 seconds before and 120 seconds
					// after the session began; started at 10:00:00, a process from 10:00:03 (age
					// 3s) is kept, one from 09:58:00 is taken as a reused PID.
					var age = existing.StartTime.ToUniversalTime() - session.StartedUtc;
					// Minor roll-over timing differences between .NET and the
					// app shell are fine; reused Windows PIDs are not.
					if (existing.ProcessName == "Minecraft.Windows" && !existing.HasExited &&
					    age >= TimeSpan.FromSeconds(-5) && age < TimeSpan.FromSeconds(120))
						pid = existing.Id;
				}
				catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
			}

			// Polls every 500 ms for up to 120 seconds from the session start, about 240 checks at
			// most.
			while (pid == 0 && DateTime.UtcNow - session.StartedUtc < TimeSpan.FromSeconds(120))
			{
				// Re-read on every poll so that a newer session takes over and this watcher steps
				// aside.
				if (Read()?.Token != token) return 0;
				var games = Process.GetProcessesByName("Minecraft.Windows");
				try { pid = games.FirstOrDefault()?.Id ?? 0; }
				finally
				{
					foreach (var game in games) game.Dispose();
				}
				if (pid != 0) break;
				Thread.Sleep(500);
			}

			if (pid != 0)
			{
				// Storing the PID makes Start and CleanupIdle treat the session as running rather
				// than still starting.
				Write(session with { GamePid = pid });
				Process? hud = null;
				try { hud = SessionRecovery.StartHud(pid); }
				catch (Exception e) { Diagnostics.Session("Gameplay HUD failed: " + e.Message); }
				try
				{
					var native = new ProcessStartInfo(
						Path.Combine(AppContext.BaseDirectory, "CoastalClient.exe"), "--native-session")
					{
						UseShellExecute = false,
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					};
					Process.Start(native)?.Dispose();
				}
				catch (Exception e) { Diagnostics.Session("Native connection helper failed: " + e.Message); }
				try
				{
				// On Windows 11 the visible process can be its short-lived launcher;
				// keep Coastal resident until the real Minecraft.Windows process exits.
					SessionRecovery.WaitForGame(pid, hud);
				}
				catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
				{
					// Do not remove a live session's activation just because the
					// process status could not be read; wait while the game runs.
					Diagnostics.Session("Game watcher could not read process status: " + e.Message);
					while (HomeInstaller.GameRunning() && Read()?.Token == token)
						Thread.Sleep(1000);
				}
			}

			// Always clean up after an exit or startup timeout.
			for (int attempt = 0; attempt < 30; attempt++)
			{
				if (attempt > 0) Thread.Sleep(1000);
				using var startup = new Mutex(false, @"Local\CoastalGameSessionStart");
				// Cleanup shares the start mutex, so it can never run while Start is preparing a
				// newer session.
				try { startup.WaitOne(); }
				catch (AbandonedMutexException) { }
				try
				{
					// Don't overwrite a newer session whose state already exists.
					if (Read()?.Token != token) return 0;
					// Never rewrite a profile while Minecraft is running.
					if (HomeInstaller.GameRunning()) continue;
					int restored = HomeInstaller.Deactivate();
					PerformanceSettings.Apply(new HudProfile());
					CosmeticPack.Cleanup(Path.Combine(HomeInstaller.Locations().Storage,
						"resource_packs", "CoastalClientHome"));
					// The state goes last, so a failed Deactivate keeps the token and the next
					// attempt retries.
					File.Delete(StateFile);
					Diagnostics.Session($"Session ended; removed Coastal activation from {restored} profiles.");
					return 0;
				}
				catch (IOException) when (attempt < 29) { }
				finally { startup.ReleaseMutex(); }
			}
			throw new IOException("Cleanup could not finish. Reopen Coastal with Minecraft closed to recover.");
		}
		catch (Exception e)
		{
			Directory.CreateDirectory(Settings.Folder);
			Diagnostics.Session(e.Message ?? "");
			// Any failure returns 1; every other exit returns 0.
			return 1;
		}
		finally { watcherMutex.ReleaseMutex(); }
	}
}
