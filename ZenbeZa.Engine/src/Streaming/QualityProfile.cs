/*
 * Defines three quality presets, from Speed through Balanced to Quality.
 */
using System.Text.Json;

namespace ZenbeZa.Engine.Streaming;

public enum QualityProfile { Speed, Balanced, Quality }
