/*
 * Loads the three mono PCM clips that the coop items' local feedback plays, reading each WAV file
 * from the audio subfolder of the folder passed to Load.
 */
using System.IO;
using UnityEngine;

namespace CalsaRia;

internal static class CoopAudio
{
  internal static AudioClip? Box;
  internal static AudioClip? Camera;
  internal static AudioClip? Pour;
  internal static void Load(string folder)
  {
    Box = WaveAsset.LoadMonoPcm(Path.Combine(folder, "audio", "box-pop.wav"));
    Camera = WaveAsset.LoadMonoPcm(Path.Combine(folder, "audio", "camera-print.wav"));
    Pour = WaveAsset.LoadMonoPcm(Path.Combine(folder, "audio", "honey-pour-loop.wav"));
  }
}
