/*
 * Immutable record pairing text with an OpenCV rectangle and double score.
 */
using OpenCvSharp;

namespace ObraBex.Core;

public record RecognitionResult(
    string Text,
    Rect BoundingBox,
    double Confidence
);
