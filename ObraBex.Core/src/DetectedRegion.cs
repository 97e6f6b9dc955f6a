/*
 * Immutable record holding an OpenCV rectangle, float score, class index and center X.
 */
using OpenCvSharp;

namespace ObraBex.Core;

public record DetectedRegion(
    Rect BoundingBox,
    float Confidence,
    int ClassId,
    double CenterX
);
