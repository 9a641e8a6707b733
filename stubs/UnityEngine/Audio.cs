// Stand-in for UnityEngine's AudioClip and AudioSource (the engine is not here): there is no sound device.
// A clip is blank: only its name and length (read from a .wav header or an .ogg's last page; 0 when the
// file gives none). An AudioSource keeps its state (clip, volume, pitch, loop, mute, time) and plays on the
// simulated clock (Time.unscaledTime, as sound ignores timeScale): a non-looping clip stops playing once its
// length has elapsed at |pitch|. Nothing starts by itself (no play-on-awake): Play starts it.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        /// <summary>Seconds.</summary>
        public float length { get; private set; }

        /// <summary>A clip of the file's name whose length comes from its .wav or .ogg header.</summary>
        internal static AudioClip FromFile(string name, byte[] data)
        {
            return new AudioClip(name, WavLength(data) ?? OggLength(data) ?? 0f);
        }

        static float? WavLength(byte[] d)
        {
            if (d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE")
                return null;
            int byteRate = 0;
            for (int p = 12; p + 8 <= d.Length; )
            {
                string id = Tag(d, p);
                int size = BitConverter.ToInt32(d, p + 4);
                if (id == "fmt " && p + 16 <= d.Length)
                    byteRate = BitConverter.ToInt32(d, p + 16);
                else if (id == "data")
                    return byteRate > 0 ? Math.Min(size, d.Length - p - 8) / (float)byteRate : (float?)null;
                p += 8 + size + (size & 1);
            }
            return null;
        }

        static float? OggLength(byte[] d)
        {
            // The Vorbis identification header gives the rate; the last page's granule position, the samples.
            if (d.Length < 58 || Tag(d, 0) != "OggS" || d[28] != 1 || Tag(d, 29) != "vorb")
                return null;
            int rate = BitConverter.ToInt32(d, 40);
            for (int p = d.Length - 27; p >= 0; p--)
            {
                if (d[p] == 'O' && Tag(d, p) == "OggS")
                {
                    long granule = BitConverter.ToInt64(d, p + 6);
                    return rate > 0 && granule > 0 ? granule / (float)rate : (float?)null;
                }
            }
            return null;
        }

        static string Tag(byte[] d, int at)
        {
            return at + 4 <= d.Length ? System.Text.Encoding.ASCII.GetString(d, at, 4) : "";
        }
    }

    public partial class AudioSource : Behaviour
    {
        AudioClip mClip;
        bool playing;           // started and not stopped (it may have run out: see isPlaying)
        float startClock;       // Time.unscaledTime at which position 0 was (or would have been) heard
        float mPitch = 1f;
        const float ClockSlack = 1e-4f;   // float rounding of the clock: a 0.1 s clip ends after 6 frames at 60 fps

        public float volume = 1f;
        public bool loop;
        public bool mute;

        public AudioClip clip
        {
            get { return mClip; }
            set
            {
                if (value != mClip)
                {
                    Stop();
                    mClip = value;
                }
            }
        }

        public float pitch
        {
            get { return mPitch; }
            set
            {
                float pos = time;
                mPitch = value;
                time = pos;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!playing || mClip == null)
                    return false;
                return loop || Elapsed() < mClip.length - ClockSlack;
            }
        }

        /// <summary>Playback position in seconds (wraps when looping).</summary>
        public float time
        {
            get
            {
                if (!playing || mClip == null)
                    return 0f;
                float pos = Elapsed();
                if (mClip.length <= 0f)
                    return 0f;
                return loop ? pos % mClip.length : Math.Min(pos, mClip.length);
            }
            set
            {
                if (playing)
                    startClock = Time.unscaledTime - value / Rate();
            }
        }

        public void Play()
        {
            if (mClip == null)
                return;
            playing = true;
            startClock = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
        }

        float Elapsed()
        {
            return (Time.unscaledTime - startClock) * Rate();
        }

        float Rate()
        {
            float r = Math.Abs(mPitch);
            return r > 0f ? r : float.Epsilon;
        }
    }
}
