using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lornera.Engine.Platform
{
    /// <summary>
    /// A <c>NULL</c> text-to-speech backend: no voices, and every speak or transport request
    /// resolves to <c>false</c> without doing anything — the default when the app wires no backend.
    /// It lets game code guard on <see cref="ITextToSpeech.IsSupported"/> / check a <c>bool></c>
    /// result and skip speaking on desktop (accessibility on desktop rides OS screen readers).
    /// </summary>
    public sealed class NullTextToSpeech : ITextToSpeech
    {
        /// <summary>
        /// The one shared empty list is returned from every GetVoicesAsync call, so asking for
        /// voices allocates only the completed task. Every member completes synchronously with
        /// false or an empty list, so awaiting any of them never waits, and a caller that reads
        /// false as "not spoken" needs no special case for this backend.
        /// </summary>
        private static readonly IReadOnlyList<SpeechVoice> NoVoices = System.Array.Empty<SpeechVoice>();

        /// <summary>Never supported.</summary>
        public bool IsSupported => false;

        /// <summary>Always an empty list.</summary>
        public Task<IReadOnlyList<SpeechVoice>> GetVoicesAsync(CancellationToken cancellationToken = default) => Task.FromResult(NoVoices);

        /// <summary>No-op; resolves to <c>false</c>.</summary>
        public Task<bool> SpeakAsync(SpeechRequest request, CancellationToken cancellationToken = default) => Task.FromResult(false);

        /// <summary>No-op; resolves to <c>false</c>.</summary>
        public Task<bool> StopAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        /// <summary>No-op; resolves to <c>false</c>.</summary>
        public Task<bool> PauseAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        /// <summary>No-op; resolves to <c>false</c>.</summary>
        public Task<bool> ResumeAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
