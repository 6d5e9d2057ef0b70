// Stand-in for the engine's web requests, for the one use here: an audio clip from a file:// URL.
// SendWebRequest reads and decodes the file at once (PCM WAV, or OGG Vorbis through NVorbis).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NVorbis;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    readonly AudioType _type;
    UnityWebRequestAsyncOperation _op;
    internal AudioClip Clip;

    internal UnityWebRequest(string url, AudioType type) { this.url = url; _type = type; }

    public string url { get; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its instance cannot be used for another request");
        _op = new UnityWebRequestAsyncOperation(this);
        string path = LocalPath(url);
        if (path == null)
            (result, error) = (Result.ConnectionError, "Cannot connect to destination host: no file at " + url);
        else
            try
            {
                Clip = WavOgg.Decode(File.ReadAllBytes(path), _type, Path.GetFileNameWithoutExtension(path));
                result = Result.Success;
            }
            catch (Exception e) { (result, error) = (Result.DataProcessingError, $"Data Processing Error: {path}: {e.Message}"); }
        return _op;
    }

    public void Dispose() { } // nothing native to free

    // "file:///" + "/tmp/a.wav" gives "file:////tmp/a.wav" on Linux, "file:///C:/a.wav" on Windows:
    // drop the scheme and every leading slash, then put one back unless a drive letter follows.
    // A percent-escaped URL is unescaped if the raw path names no file. Null when no file exists.
    static string LocalPath(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        string p = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? url.Substring(5) : url;
        p = p.TrimStart('/', '\\');
        if (!(p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))) p = "/" + p;
        if (File.Exists(p)) return p;
        string unescaped = Uri.UnescapeDataString(p);
        return File.Exists(unescaped) ? unescaped : null;
    }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    readonly UnityWebRequest _request;
    internal UnityWebRequestAsyncOperation(UnityWebRequest request) { _request = request; }
    public override bool isDone => _request.result != UnityWebRequest.Result.InProgress;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
}

public static class DownloadHandlerAudioClip
{
    // Null when the request failed or was not sent.
    public static AudioClip GetContent(UnityWebRequest www) => www?.Clip;
}

// The decoders. The file's own header decides the format; the AudioType only names it in errors.
static class WavOgg
{
    internal static AudioClip Decode(byte[] b, AudioType type, string name)
    {
        if (b.Length >= 12 && Tag(b, 0) == "RIFF" && Tag(b, 8) == "WAVE") return Wav(b, name);
        if (b.Length >= 4 && Tag(b, 0) == "OggS") return Ogg(b, name);
        throw new InvalidDataException($"not a {type} file: neither a RIFF/WAVE nor an Ogg header");
    }

    static string Tag(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);

    static AudioClip Wav(byte[] b, string name)
    {
        int format = -1, channels = 0, rate = 0, bits = 0;
        long dataAt = -1, dataLen = 0;
        // Chunks: 4-byte id, 4-byte size, body padded to an even length; unknown ones are skipped.
        for (long p = 12; p + 8 <= b.Length;)
        {
            string id = Tag(b, (int)p);
            long size = BitConverter.ToUInt32(b, (int)p + 4), body = p + 8;
            if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
            {
                int at = (int)body;
                format = BitConverter.ToUInt16(b, at); channels = BitConverter.ToUInt16(b, at + 2);
                rate = BitConverter.ToInt32(b, at + 4); bits = BitConverter.ToUInt16(b, at + 14);
                // WAVE_FORMAT_EXTENSIBLE: the real format code opens the sub-format GUID.
                if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length) format = BitConverter.ToUInt16(b, at + 24);
            }
            else if (id == "data") { dataAt = body; dataLen = Math.Min(size, b.Length - body); } // a streamed file may leave size unset
            p = body + size + (size & 1);
        }
        if (format < 0) throw new InvalidDataException("WAV file has no fmt chunk");
        if (dataAt < 0) throw new InvalidDataException("WAV file has no data chunk");
        if (channels <= 0 || rate <= 0) throw new InvalidDataException($"WAV file has {channels} channels at {rate} Hz");
        if (!(format == 1 && bits is 8 or 16 or 24 or 32) && !(format == 3 && bits is 32 or 64))
            throw new InvalidDataException($"unsupported WAV encoding: format {format}, {bits} bits");
        int bytes = bits / 8;
        long frames = dataLen / (bytes * channels);
        if (frames == 0) throw new InvalidDataException("WAV file has no samples");
        var data = new float[frames * channels];
        for (long i = 0, at = dataAt; i < data.Length; i++, at += bytes)
        {
            int a = (int)at;
            data[i] = format == 3 ? (bits == 32 ? BitConverter.ToSingle(b, a) : (float)BitConverter.ToDouble(b, a))
                : bits switch
                {
                    8 => (b[a] - 128) / 128f, // 8-bit PCM is unsigned
                    16 => BitConverter.ToInt16(b, a) / 32768f,
                    24 => (b[a] | b[a + 1] << 8 | (sbyte)b[a + 2] << 16) / 8388608f,
                    _ => BitConverter.ToInt32(b, a) / 2147483648f,
                };
        }
        return Clip(name, data, channels, rate);
    }

    static AudioClip Ogg(byte[] b, string name)
    {
        using var reader = new VorbisReader(new MemoryStream(b), true);
        int channels = reader.Channels;
        if (channels <= 0 || reader.SampleRate <= 0) throw new InvalidDataException("Ogg stream has no Vorbis audio");
        var all = new List<float>((int)Math.Min(Math.Max(0, reader.TotalSamples * channels), 1 << 26));
        var buf = new float[4096 * channels];
        for (int n; (n = reader.ReadSamples(buf, 0, buf.Length)) > 0;) all.AddRange(new ArraySegment<float>(buf, 0, n));
        if (all.Count < channels) throw new InvalidDataException("Ogg file has no samples");
        return Clip(name, all.ToArray(), channels, reader.SampleRate);
    }

    static AudioClip Clip(string name, float[] data, int channels, int rate)
    {
        var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
