using System.Diagnostics;

namespace DesktopRain;

/// <summary>The animation clock of the glass controls: one shared UI timer that steps every
/// registered <see cref="IAnimated"/> until it settles, and the easing they step with.</summary>
internal static class Motion {
	private static readonly List<IAnimated> _running = [];
	private static readonly Stopwatch _clock = new();
	private static System.Windows.Forms.Timer? _timer;

	/// <summary>Eases <paramref name="value"/> toward <paramref name="target"/> at
	/// <paramref name="rate"/> per second (the remaining gap shrinks by e^-rate·dt each step) and
	/// lands on it exactly once it is within a hair. True when the value changed.</summary>
	public static bool Approach(ref float value, float target, float dt, float rate) {
		if (value == target) return false;
		float next = target + (value - target) * MathF.Exp(-rate * dt);
		// Callers keep animating until the value equals the target, so the tail is snapped.
		if (MathF.Abs(next - target) < 0.001f) next = target;
		value = next;
		return true;
	}

	/// <summary>Puts <paramref name="item"/> on the shared timer (once) until its Step returns
	/// false.</summary>
	public static void Start(IAnimated item) {
		if (_running.Contains(item)) return;
		_running.Add(item);
		if (_timer is null) {
			_timer = new System.Windows.Forms.Timer { Interval = 15 };
			_timer.Tick += (_, _) => Tick();
		}
		if (!_timer.Enabled) {
			// A timer that was idle counts its first step from now, not from its last tick.
			_clock.Restart();
			_timer.Start();
		}
	}

	private static void Tick() {
		// A stalled message loop (a dialog, a drag) would otherwise make one step jump to the end.
		float dt = Math.Min(0.05f, (float)_clock.Elapsed.TotalSeconds);
		_clock.Restart();
		// Stepped over a copy, since a step can start another animation.
		foreach (IAnimated item in _running.ToArray())
			if (!item.Step(dt)) _running.Remove(item);
		if (_running.Count == 0) _timer!.Stop();
	}
}
