namespace DesktopRain;

/// <summary>
/// Converts the shape's top edge (a height per 8-pixel-wide bin) into quads the GPU
/// extrudes with a prebuilt index buffer.
/// </summary>
internal static class SurfaceProfile {
	/// <summary>One quad per segment between neighboring bins at the same base, and a
	/// half-bin ramp down to zero where a run ends (and up from zero where one starts).
	/// The far (background) surface uses the same bins.</summary>
	public static void Add(Instance[] inst, ref int n, float[] depth, float[] baseY,
		float alpha, float kind) {
		int bins = Math.Min(depth.Length, baseY.Length);
		// Each bin can emit up to two quads, so the loop stops while two slots remain free.
		for (int i = 0; i < bins && n < inst.Length - 2; i++) {
			// An infinite base marks a bin with no surface; it emits nothing and breaks the
			// neighbor test on both sides.
			if (float.IsInfinity(baseY[i])) continue;
			float x = i * 8 + 4f;
			// Neighbors join only when their bases differ by under half a pixel; otherwise the run
			// ends here.
			bool hasRight = i + 1 < bins && MathF.Abs(baseY[i + 1] - baseY[i]) < 0.5f;
			bool hasLeft = i > 0 && MathF.Abs(baseY[i - 1] - baseY[i]) < 0.5f;
			if (hasRight) {
				// A joining segment is kept if either end has height, so a ramp from zero up to a
				// bin still draws.
				if (depth[i] > 0.05f || depth[i + 1] > 0.05f)
					inst[n++] = Segment(x, x + 8f, depth[i], depth[i + 1], baseY[i], alpha, kind);
			} else if (depth[i] > 0.05f) {
				// The run ends here, so the height ramps down to zero over half a bin, e.g. x 20
				// to 24 for bin 2.
				inst[n++] = Segment(x, x + 4f, depth[i], 0f, baseY[i], alpha, kind);
			}
			// Start of a run: ramp up from zero over the half bin to the left.
			if (!hasLeft && depth[i] > 0.05f)
				inst[n++] = Segment(x - 4f, x, 0f, depth[i], baseY[i], alpha, kind);
		}
	}

	/// <summary>
	/// Len and Width carry the two end heights; Dir spans the segment's x extent.
	/// </summary>
	private static Instance Segment(float x0, float x1, float h0, float h1, float baseY,
		float alpha, float kind) =>
		new() {
			Pos = new(x0, baseY), Dir = new(x1 - x0, 0f),
			Len = h0, Width = h1, Alpha = alpha, Kind = kind
		};
}
