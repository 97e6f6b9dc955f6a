/*
 * Mutable settings with defaults for two model setups: file paths, input sizes, thresholds and
 * flags.
 */
using OpenCvSharp;

namespace ObraBex.Core;

public class ModelConfiguration
{
    public string DetectionCfg { get; set; } = "models/detection.cfg";
    public string DetectionWeights { get; set; } = "models/detection.weights";
    /// <summary>
    /// Both thresholds are plain doubles with no range check here.
    /// </summary>
    public double ConfidenceThreshold { get; set; } = 0.5;
    public double NmsThreshold { get; set; } = 0.4;
    public Size DetectionInputSize { get; set; } = new Size(416, 416);

    public string RecognitionCfg { get; set; } = "models/recognition.cfg";
    public string RecognitionWeights { get; set; } = "models/recognition.weights";
    public Size RecognitionInputSize { get; set; } = new Size(140, 120);
    /// <summary>
    /// Defaults to ten strings where index i holds the digit i.
    /// </summary>
    public string[] NumberClasses { get; set; } = ["0","1","2","3","4","5","6","7","8","9"];

    public bool UseGpu { get; set; }
    public bool EnableCropSaving { get; set; }
}
