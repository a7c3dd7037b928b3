/*
 * Contracts for per-frame stepping by elapsed time and for painting a backdrop area.
 */
using System.Drawing;

namespace DesktopRain;

internal interface IAnimated { bool Step(float dt); }

internal interface IGlassHost { void PaintBackdrop(Graphics g, Rectangle area, Point at); }
