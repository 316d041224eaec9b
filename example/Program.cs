// The start: does the host's part that Unity would do for these scripts. It loads IslandScene, then
// reads lines "FRAMES NAME NAME=VALUE ...": holds the named buttons and keys and sets the axes for
// that many frames, releases them all, and prints a status line. "_" stands for a space in a name.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
	public static void Main()
	{
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		IslandScene.Load();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
				continue;
			Play(line);
			Console.WriteLine(Status());
		}
	}

	public static void Play(string line)
	{
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		foreach (var word in words.Skip(1))
		{
			var pair = word.Replace('_', ' ').Split('=');
			if (pair.Length == 2)
				Input.SetAxis(pair[0], float.Parse(pair[1], CultureInfo.InvariantCulture));
			else
				Input.Hold(pair[0]);
		}
		Engine.Run(int.Parse(words[0]));
		Input.ReleaseAll();
	}

	public static string Status()
	{
		var status = $"{SceneManager.GetActiveScene().name} t={Time.time:F2}";
		var player = UnityEngine.Object.FindObjectOfType<PlayerController>();
		if (!player)
			return status;
		var line = player.Trajectory.GetComponent<LineRenderer>();
		var chains = UnityEngine.Object.FindObjectsOfType<Chain>().Select(c =>
			$"[{c.LinkCount} links head:{Name(c.HeadAnchor)} tail:{(c.LastLink && c.LastLink.IsStuckToPlayer ? "player" : Name(c.TailAnchor))}]");
		var camera = UnityEngine.Object.FindObjectOfType<CameraController>();
		return status + $" pos={player.transform.position} grounded={player.Grounded} grabbed={Name(player.Grabbed)}" +
			$" throwing={player.Throwing} trajectory={(line.enabled ? player.Trajectory.Speed.ToString("F1") : "off")}" +
			$" chains={string.Join("", chains)} paused={Time.timeScale == 0} fade={player.Fade.color.a:F2}" +
			$" volume={AudioListener.volume:F2} camera={(camera ? camera.transform.position.ToString() : "-")} clip={Name(AudioSource.LastPlayed)}";
	}

	static string Name(UnityEngine.Object obj) => obj ? obj.name : "-";
}
