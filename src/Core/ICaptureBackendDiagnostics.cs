/*
 * Reports how many times a capture backend fell back, and the most recent reason.
 */
namespace WelsaRix.Core;

public interface ICaptureBackendDiagnostics
{
    public int FallbackCount { get; }
    public string LastFallbackReason { get; }
}
