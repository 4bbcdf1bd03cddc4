/*
 * Immutable record holding an output path, original and enhanced frames, provider, and resume
 * flag.
 */
using System.Text.Json;

using System.Text.Json.Serialization;



namespace FreeVideoConverter.Services;



public sealed record ProAiResult(string OutputPath, string OriginalFrame, string EnhancedFrame, string Provider, bool Resumed)

{
    /// <summary>
    /// Empty unless set through an object initializer.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;



    public bool FellBackToCpu { get; init; }

}
