/*
 * Holds one recognized text line with its box corners, score, and derived width and height.
 */
namespace TorbeNor.Services;

public sealed record OcrLine(double X0, double Y0, double X1, double Y1, string Text, float Score,
    bool FromTyphoon = false, int Turn = 0)
{
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
}
