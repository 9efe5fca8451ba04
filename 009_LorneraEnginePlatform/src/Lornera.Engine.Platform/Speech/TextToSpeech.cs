using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lornera.Engine.Platform
{
    /// <summary>A platform speech backend. Every request resolves to <c>false</c> when it was not carried out.</summary>
    public interface ITextToSpeech
    {
        bool IsSupported { get; }
        Task<IReadOnlyList<SpeechVoice>> GetVoicesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// A default(SpeechRequest) holds null strings and zero Rate, Pitch and Volume; the 1f and
        /// empty-string defaults apply only through the constructor.
        /// </summary>
        Task<bool> SpeakAsync(SpeechRequest request, CancellationToken cancellationToken = default);
        Task<bool> StopAsync(CancellationToken cancellationToken = default);
        Task<bool> PauseAsync(CancellationToken cancellationToken = default);
        Task<bool> ResumeAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>One utterance. An empty <see cref="VoiceId"/>/<see cref="Language"/> leaves the choice to the backend;
    /// the bounds are checked by <see cref="SpeechRules.IsValid"/>.</summary>
    public readonly record struct SpeechRequest(
        string Text, string VoiceId = "", string Language = "", float Rate = 1f, float Pitch = 1f, float Volume = 1f);

    /// <summary>A voice a backend offers; its <see cref="Id"/> goes into <see cref="SpeechRequest.VoiceId"/>.</summary>
    public sealed record SpeechVoice(string Id, string Name, string Language);
}
