using System;
using System.Speech.Synthesis;

namespace MyanReadDictionary;

/// <summary>
/// Says a text aloud through the system's speech synthesizer, one speech at a time. Each speech
/// has the key of whoever started it, so a button can tell its own speech from another's.
/// </summary>
internal sealed class Speaker : IDisposable
{
    internal enum Phase { Stopped, Loading, Playing, Paused }

    /// <summary>How a text is said: Word is one word, said slower so that it can be heard out.</summary>
    internal enum Profile { Word }

    private readonly SpeechSynthesizer _synth = new();

    // The speech under way; the synthesizer's events for one already replaced or stopped are
    // ignored.
    private Prompt? _prompt;

    /// <summary>Called on each change of CurrentPhase or ActiveKey, perhaps from another thread.</summary>
    public Action? OnChange { get; set; }

    /// <summary>A message for the reader when speaking fails.</summary>
    public Action<string>? OnNotice { get; set; }

    public string? ActiveKey { get; private set; }
    public Phase CurrentPhase { get; private set; }

    public Speaker()
    {
        _synth.SpeakStarted += (_, e) =>
        {
            if (e.Prompt == _prompt)
                Set(Phase.Playing, ActiveKey);
        };
        _synth.SpeakCompleted += (_, e) =>
        {
            if (e.Prompt != _prompt)
                return;
            _prompt = null;
            if (e.Error != null)
                Fail(e.Error);
            Set(Phase.Stopped, null);
        };
    }

    public bool IsActive(string key) => ActiveKey == key;

    /// <summary>Replaces any speech under way; Loading until the synthesizer starts.</summary>
    public void Speak(string text, string key, Profile profile)
    {
        Stop();
        _synth.Rate = profile switch { Profile.Word => -3, _ => 0 };
        // Made before SpeakAsync, so that its events, which may come on another thread at once,
        // already find it under way.
        var prompt = new Prompt(text);
        _prompt = prompt;
        Set(Phase.Loading, key);
        try
        {
            _synth.SpeakAsync(prompt);
        }
        catch (Exception ex)
        {
            _prompt = null;
            Fail(ex);
            Set(Phase.Stopped, null);
        }
    }

    public void TogglePause()
    {
        if (CurrentPhase == Phase.Playing)
        {
            _synth.Pause();
            Set(Phase.Paused, ActiveKey);
        }
        else if (CurrentPhase == Phase.Paused)
        {
            _synth.Resume();
            Set(Phase.Playing, ActiveKey);
        }
    }

    public void Stop()
    {
        if (_prompt == null)
            return;
        _prompt = null;
        // A paused synthesizer stays paused through the cancel, and would hold the next speech.
        if (_synth.State == SynthesizerState.Paused)
            _synth.Resume();
        _synth.SpeakAsyncCancelAll();
        Set(Phase.Stopped, null);
    }

    public void Dispose()
    {
        Stop();
        _synth.Dispose();
    }

    private void Fail(Exception error)
    {
        Log.Write("speech failed: " + error.Message);
        OnNotice?.Invoke("အသံ ထွက်လို့ မရပါ — log ကို ကြည့်ပါ။");
    }

    private void Set(Phase phase, string? key)
    {
        CurrentPhase = phase;
        ActiveKey = key;
        OnChange?.Invoke();
    }
}
