/*
 * Reads a RIFF WAVE file chunk by chunk, rejecting anything other than 48 kHz mono 16-bit PCM. It
 * turns the data chunk into floats scaled by gain and uploads them to a new AudioClip named after
 * the file.
 */
using System.IO;
using UnityEngine;

namespace CalsaRia;

internal static class WaveAsset
{
    /// <summary>Load Briririx' 48kHz mono signed 16-bit WAV files.</summary>
    internal static AudioClip LoadMonoPcm(string path, float gain = 1f)
    {
        using BinaryReader file = new(File.OpenRead(path));
        if (ReadId(file) != "RIFF") throw new InvalidDataException("Expected RIFF WAV: " + path);
        // The RIFF size is ignored; the loop uses the stream length instead.
        _ = file.ReadUInt32();
        if (ReadId(file) != "WAVE") throw new InvalidDataException("Expected WAVE: " + path);
        int rate = 0;
        float[] samples = null;
        // A chunk needs at least its 8-byte id and size header.
        while (file.BaseStream.Position + 8 <= file.BaseStream.Length)
        {
            string id = ReadId(file);
            uint size = file.ReadUInt32();
            long next = file.BaseStream.Position + size;
            if (next > file.BaseStream.Length) throw new InvalidDataException("Truncated WAV: " + path);
            if (id == "fmt " && size >= 16)
            {
                ushort format = file.ReadUInt16();
                int channels = file.ReadUInt16();
                rate = file.ReadInt32();
                // Byte rate and block align are skipped, since the format checks below fix them.
                _ = file.ReadUInt32();
                _ = file.ReadUInt16();
                ushort bits = file.ReadUInt16();
                if (format != 1 || channels != 1 || bits != 16 || rate != 48000)
                    throw new InvalidDataException("Expected mono 48 kHz PCM16: " + path);
            }
            // A zero or odd-sized data chunk is skipped; if several data chunks pass, the last one
            // wins.
            if (id == "data" && size > 0 && size % 2 == 0)
            {
                samples = new float[size / 2];
                // A sample of 16384 becomes 0.5 * gain, and -32768 becomes -1 * gain.
                for (int i = 0; i < samples.Length; i++) samples[i] = file.ReadInt16() / 32768f * gain;
            }
            // Seeking to the chunk end skips any extra fmt bytes and adds the pad byte that RIFF
            // places after odd-sized chunks.
            file.BaseStream.Position = next + (size & 1);
        }
        // The fmt and data chunks may come in either order, but both must have been seen.
        if (rate == 0 || samples == null) throw new InvalidDataException("Incomplete WAV: " + path);
        AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length, 1,
            rate, false);
        if (!clip.SetData(samples, 0)) throw new InvalidDataException("Could not upload WAV: " + path);
        return clip;
    }

    private static string ReadId(BinaryReader file) => System.Text.Encoding.ASCII.GetString(file.ReadBytes(4));
}
