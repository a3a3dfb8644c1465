// Stand-in for Unity's audio: silent AudioClips of a length, and an AudioSource that plays for that long in game time.
namespace UnityEngine;

public class AudioClip : Object
{
    AudioClip() { }
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
}

public class AudioSource : Behaviour
{
    double until = double.NegativeInfinity;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1;
    public float pitch { get; set; } = 1;
    public float spatialBlend { get; set; }
    public bool isPlaying => Time.timeAsDouble < until - Time.Tolerance;
    public void Play() => until = clip ? Time.timeAsDouble + clip.length : double.NegativeInfinity;
}
