// Stand-in for the game's sound: one of a set of clips played once by a short-lived AudioSource at a position or on a transform.
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default }
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float PitchRandom = 0.1f;
    public float SpatialBlend = 1f;
    public float Doppler = 1f;

    public AudioSource Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float f4, float f5) =>
        Play(position, null, volumeMultiplier);

    public AudioSource Play(Transform followTransform, float volumeMultiplier, float falloffMultiplier, float f4, float f5) =>
        Play(followTransform.position, followTransform, volumeMultiplier);

    AudioSource Play(Vector3 position, Transform follow, float volumeMultiplier)
    {
        var clip = Sounds[Random.Range(0, Sounds.Length)];
        var go = new GameObject("Sound " + clip.name);
        if (follow) go.transform.SetParent(follow, false);
        else go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = 1f + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.Play();
        go.AddComponent<SoundLife>().source = source;
        return source;
    }
}

/// <summary>Destroys a sound's object once its clip is over.</summary>
class SoundLife : MonoBehaviour
{
    internal AudioSource source;

    void Update()
    {
        if (!source.isPlaying) Destroy(gameObject);
    }
}
