using System;

namespace Lornera.Engine.Platform;

/// <summary>Bounds the text/voice/language strings a title can hand a platform speech API. Speech is advisory:
/// an invalid title request is ignored without invoking the backend or leaving an utterance pending.</summary>
public static class SpeechRules
{
    public const int MaxTextLength = 4096, MaxVoiceIdLength = 256, MaxLanguageLength = 64;
    public const int MaxVoices = 256, MaxPendingUtterances = 64;
    /// <summary>
    /// A null Text fails IsNullOrWhiteSpace before Length is read. VoiceId and Language must be
    /// non-null but may be empty, and no string may hold NUL. Rate 0.1..10, Pitch 0..2 and Volume
    /// 0..1 are inclusive, and NaN or infinity is rejected.
    /// </summary>
    public static bool IsValid(in SpeechRequest request)
        => !string.IsNullOrWhiteSpace(request.Text) && request.Text.Length <= MaxTextLength &&
           request.Text.IndexOf('\0') < 0 &&
           request.VoiceId is { Length: <= MaxVoiceIdLength } && request.VoiceId.IndexOf('\0') < 0 &&
           request.Language is { Length: <= MaxLanguageLength } && request.Language.IndexOf('\0') < 0 &&
           IsFinite(request.Rate) && request.Rate is >= .1F and <= 10F &&
           IsFinite(request.Pitch) && request.Pitch is >= 0F and <= 2F &&
           IsFinite(request.Volume) && request.Volume is >= 0F and <= 1F;
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
