using System;
using System.Collections.Generic;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// Our memory of the AI's answers about video state for an event, kept per print. Each print keeps
/// the newest answer about it, whether that answer settled a state or gave a refusal reason.
/// </summary>
internal sealed class AiVideoAnswers
{
    /// <summary>
    /// The shortest time between two asks for one event.
    /// </summary>
    public static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private readonly Dictionary<string, EventAnswers> _byEvent = new(StringComparer.Ordinal);

    private sealed class EventAnswers
    {
        public DateTimeOffset? LastAsk { get; set; }
        public bool Asking { get; set; }
        /// <summary>
        /// Print ids match regardless of case, while event ids compare exactly, so two casings of
        /// one event id are two separate events.
        /// </summary>
        public Dictionary<string, Answer> ByPrint { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly record struct Answer(AiVideoState? State, string? Refusal, DateTimeOffset AskedAt);

    // Shared and read-only, so no per-call allocation.
    private static readonly IReadOnlyDictionary<string, AiVideoState> _none =
        new Dictionary<string, AiVideoState>();

    /// <summary>
    /// States the AI has settled on for these prints, from answers asked no earlier than
    /// <paramref name="since"/>. One decided state per print.
    /// Does NOT dequeue.
    /// </summary>
    public IReadOnlyDictionary<string, AiVideoState> StatesOf(string eventId, IEnumerable<string> printIds, DateTimeOffset since)
    {
        Dictionary<string, AiVideoState>? found = null;
        lock (_gate)
        {
            // An event never asked about has nothing to report; no entry is created on a read.
            if (!_byEvent.TryGetValue(eventId, out var answers)) return _none;
            foreach (var id in printIds)
            {
                // An entry holding only a refusal is skipped here, so a refused print counts as
                // undecided rather than as a state.
                if (answers.ByPrint.TryGetValue(id, out var answer) && answer.State is { } state && answer.AskedAt >= since)
                {
                    (found ??= new Dictionary<string, AiVideoState>(StringComparer.OrdinalIgnoreCase))[id] = state;
                }
            }
        }

        // Returns the shared empty map when nothing matched, so callers must not cast and change
        // the result.
        return found ?? _none;
    }

    /// <summary>
    /// The refusal reason of the first of these prints that has one in an answer asked no earlier than
    /// <paramref name="since"/>, if any.
    /// </summary>
    public string? RefusalOf(string eventId, IEnumerable<string> printIds, DateTimeOffset since)
    {
        lock (_gate)
        {
            if (!_byEvent.TryGetValue(eventId, out var answers)) return null;
            foreach (var id in printIds)
            {
                // Returns the reason for the first listed print that has one; order follows
                // printIds, and later refused prints are not looked at.
                if (answers.ByPrint.TryGetValue(id, out var answer) && answer.Refusal is { } reason && answer.AskedAt >= since)
                    return reason;
            }

            return null;
        }
    }

    /// <summary>
    /// May an ask go out now? At most one at a time and one every <see cref="AskEvery"/> for an
    /// event.
    /// </summary>
    public bool TryBeginAsk(string eventId, DateTimeOffset now)
    {
        lock (_gate)
        {
            var answers = AnswersLocked(eventId);
            // The gap is measured from the start of the previous ask, not its answer; a failed ask
            // still uses up its ten seconds, because LastAsk is set before any answer.
            if (answers.Asking || answers.LastAsk is { } last && now - last < AskEvery) return false;
            answers.Asking = true;
            answers.LastAsk = now;
            return true;
        }
    }

    public void EndAsk(string eventId)
    {
        // Creates the event's entry if it is absent, so calling this for an unknown event leaves
        // an empty entry behind.
        lock (_gate) AnswersLocked(eventId).Asking = false;
    }

    /// <summary>
    /// Records the state an answer gave for each of its prints.
    /// </summary>
    public void Record(string eventId, IReadOnlyDictionary<string, AiVideoState> states, DateTimeOffset askedAt)
    {
        lock (_gate)
        {
            var answers = AnswersLocked(eventId);
            foreach (var (id, state) in states) SetLocked(answers, id, new Answer(state, null, askedAt));
        }
    }

    /// <summary>
    /// An answer that places none: the AI could not place any of the prints this ask was about
    /// and said WHY. Records that reason, with no state, for each of those prints.
    /// </summary>
    public void Refuse(string eventId, IEnumerable<string> printIds, string reason, DateTimeOffset askedAt)
    {
        lock (_gate)
        {
            var answers = AnswersLocked(eventId);
            foreach (var id in printIds) SetLocked(answers, id, new Answer(null, reason, askedAt));
        }
    }

    /// <summary>One print keeps the newest answer about it -- two asks' answers need not arrive in order.</summary>
    private static void SetLocked(EventAnswers answers, string id, Answer answer)
    {
        // Ties go to the later call, so a refusal and a state recorded with the same askedAt leave
        // whichever came last.
        if (!answers.ByPrint.TryGetValue(id, out var previous) || previous.AskedAt <= answer.AskedAt)
            answers.ByPrint[id] = answer;
    }

    /// <summary>
    /// Caller must hold _gate; the dictionary is not thread-safe on its own.
    /// </summary>
    private EventAnswers AnswersLocked(string eventId)
    {
        if (!_byEvent.TryGetValue(eventId, out var answers))
        {
            answers = new EventAnswers();
            _byEvent[eventId] = answers;
        }

        return answers;
    }
}
