// Stand-in for the game's own classes that the plugin uses: carts, the robot voice, the audio
// manager and the local player's voice chat, whose Update turns transmitting off each frame, as the
// game does while its player isn't talking.
using Photon.Voice.Unity;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.Audio;

public class PhysGrabCart : MonoBehaviour { }

public class TTSVoice : MonoBehaviour
{
    public Speech[] voices;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup MusicMasterGroup = new AudioMixerGroup();

    private void Awake() { instance = this; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    private Recorder recorder = new Recorder();

    private void Awake() { instance = this; }

    private void Update() { recorder.TransmitEnabled = false; }
}
