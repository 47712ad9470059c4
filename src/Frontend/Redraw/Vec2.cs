namespace MphRecomp.Frontend.Redraw;

/// <summary>A point or direction in page pixels.</summary>
internal readonly record struct Vec2(double X, double Y);
