using UnityEngine;
using MoreMountains.TopDownEngine;

public class AudioSoundManager : MonoBehaviour
{
    [SerializeField] private AudioClip[] audioClips;
    [SerializeField] private MoreMountains.TopDownEngine.Teleporter[] teleporters;
    private AudioSource audioSource;

    private void Start()
    {
        // Get the AudioSource component attached to this GameObject
        audioSource = GetComponent<AudioSource>();

    }
    /// <summary>
    /// Runs every frame, so a clip is assigned and playback is checked once per frame.
    /// </summary>
    private void Update()
    {
        ChangeAudioInteriors();
    }

    public void ChangeAudioInteriors()
    {
        // Check which teleporter is active and assign the corresponding audio clip
        int currentTeleporterIndex = -1; // Value to track the active teleporter index

        // Loop through the teleporters to find the one that is active
        for (int i = 0; i < teleporters.Length; i++)
        {
            // Only the first active teleporter counts. The order in the array decides which one
            // wins.
            if (teleporters[i].isActive)
            {
                currentTeleporterIndex = i; // Store the active teleporter index
                break; // Exit the loop once the active teleporter is found
            }
        }

        // Switch between the music based on the active teleporter index
        switch (currentTeleporterIndex)
        {
            case 0:
                // Change to the first audio clip
                audioSource.clip = audioClips[0];
                break;

            case 1:
                // Change to the second audio clip
                audioSource.clip = audioClips[1];
                break;
        }

        // Start playing the current audio clip if nothing is playing
        if(!audioSource.isPlaying)
            audioSource.Play();
    }
}
