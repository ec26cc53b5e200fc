namespace TorbeNor.Services;

/// <summary>
/// Where one element of a signature appearance (the signature, the logo or the text) sits, as
/// fractions of the appearance box: left, top, width and height from the top-left corner, and a
/// clockwise rotation in degrees about the element's centre.
/// </summary>
public sealed record ElemBox(double X, double Y, double W, double H, double Rotation = 0);
