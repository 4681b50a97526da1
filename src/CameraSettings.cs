/*
 * Request data deserialized from the request JSON, clamped by Normalize before each use.
 */
namespace Coastal;

using System;
using System.Text.Json;

sealed class CameraSettings { public int ZoomKey { get; set; } = 0x43; public int FreelookKey { get; set; } = 0x56; public bool Zoom { get; set; } public double Strength { get; set; } = 3; public double Transition { get; set; } = .15; public bool Fullbright { get; set; } public double Brightness { get; set; } = 8; public bool Freelook { get; set; } public double Sensitivity { get; set; } = .35; public double Smoothing { get; set; } = .12;
 /// <summary>
 /// An invalid key becomes 0, which the runtime treats as having no zoom key.
 /// </summary>
 internal void Normalize() { if (!Keybinds.Valid(ZoomKey)) ZoomKey = 0; if (!Keybinds.Valid(FreelookKey)) FreelookKey = 0; Strength = Number(Strength, 1.5, 8, 3); Transition = Number(Transition, .03, .5, .15); Sensitivity = Number(Sensitivity, .05, 1, .35); Smoothing = Number(Smoothing, 0, .5, .12); Brightness = Number(Brightness, 1, 16, 8); }
 /// <summary>
 /// Non-finite values take the fallback and finite ones are clamped: Strength 20 becomes 8, and NaN
 /// becomes 3.
 /// </summary>
 static double Number(double n, double min, double max, double fallback) => double.IsFinite(n) ? Math.Clamp(n, min, max) : fallback; }
sealed record CameraRequest(int GamePid, long GameStart, long Heartbeat, bool Playing, long Player, CameraSettings Settings);
