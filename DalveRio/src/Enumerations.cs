/*
 * Declares a two-member numbering choice and eight orientation values numbered 1 through 8.
 */
namespace DalveRio
{
    public enum NumerazioneType
    { Progressiva, Files }
    public enum Orientations
    {
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3,
        BottomLeft = 4,
        LeftTop = 5,
        RightTop = 6,
        RightBottom = 7,
        LftBottom = 8,
    }
}
