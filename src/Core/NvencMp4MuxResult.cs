/*
 * Immutable record holding a success flag, output file path, two byte counts and a message.
 */
namespace WelsaRix.Core;

public sealed record NvencMp4MuxResult(
    bool Success,
    string Mp4File,
    long VideoBytes,
    long AudioPcmBytes,
    string Message);
