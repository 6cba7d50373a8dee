using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace LycansMods.Shared
{
    /// <summary>
    /// Sons embarqués des mods (ressources « LycansAudio.&lt;fichier&gt; », WAV 16 bits ou MP3),
    /// ajoutés à la banque de sons du jeu sous le nom du fichier en majuscules, sans extension
    /// (« mimic_roar.wav » → « MIMIC_ROAR ») : AudioManager les joue comme les siens.
    /// </summary>
    public static class AudioBank
    {
        private const string Prefix = "LycansAudio.";
        /// <summary>
        /// Dictionary&lt;string, AudioClip&gt; of every clip loaded by any mod, kept in AppDomain
        /// data and copied into the game's bank each time a new bank appears.
        /// </summary>
        private const string ClipsKey = "lycans.audio.clips";
        private const string LoadedKey = "lycans.audio.loadedAssemblies";

        /// <summary>Dossier temporaire où les MP3 sont écrits pour être décodés par le moteur.</summary>
        public static string TempDir
        {
            get { return Path.Combine(Path.GetTempPath(), "LycansMods", "audio"); }
        }

        /// <summary>
        /// Charge les sons embarqués de l'assemblage (une fois par assemblage). Les WAV sont lus
        /// tout de suite, les MP3 en tâche de fond ; tous rejoignent la banque du jeu dès qu'elle
        /// existe.
        /// </summary>
        public static void LoadEmbedded(Assembly assembly)
        {
            if (assembly == null) return;
            HashSet<string> loaded = AppDomain.CurrentDomain.GetData(LoadedKey) as HashSet<string>;
            if (loaded == null)
            {
                loaded = new HashSet<string>();
                AppDomain.CurrentDomain.SetData(LoadedKey, loaded);
            }
            if (!loaded.Add(assembly.FullName)) return;

            AudioBankPump pump = AudioBankPump.Ensure();
            int count = 0;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                string file = resource.Substring(Prefix.Length);
                string key = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
                string extension = Path.GetExtension(file).ToLowerInvariant();
                try
                {
                    if (extension == ".wav")
                    {
                        AudioClip clip = ReadWav(assembly, resource, key);
                        if (clip != null) { Clips()[key] = clip; count++; }
                    }
                    else if (extension == ".mp3")
                    {
                        pump.StartCoroutine(LoadMp3(assembly, resource, file, key));
                        count++;
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("[AudioBank] Son « " + file + " » illisible : " + e.Message);
                }
            }
            if (count > 0) Log.Info("[AudioBank] " + count + " son(s) de " + assembly.GetName().Name + ".");
        }

        internal static Dictionary<string, AudioClip> Clips()
        {
            Dictionary<string, AudioClip> clips = AppDomain.CurrentDomain.GetData(ClipsKey) as Dictionary<string, AudioClip>;
            if (clips == null)
            {
                clips = new Dictionary<string, AudioClip>();
                AppDomain.CurrentDomain.SetData(ClipsKey, clips);
            }
            return clips;
        }

        /// <summary>PCM 16 bits : chunks RIFF parcourus jusqu'à « fmt » puis « data ».</summary>
        private static AudioClip ReadWav(Assembly assembly, string resource, string key)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                BinaryReader reader = new BinaryReader(stream);
                // RIFF, size, WAVE.
                reader.ReadBytes(12);
                int channels = 1;
                int rate = 44100;
                while (stream.Position + 8 <= stream.Length)
                {
                    string tag = new string(reader.ReadChars(4));
                    int length = reader.ReadInt32();
                    if (tag == "fmt ")
                    {
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadBytes(length - 8);
                    }
                    else if (tag == "data")
                    {
                        int samples = length / 2;
                        float[] data = new float[samples];
                        for (int i = 0; i < samples; i++) data[i] = reader.ReadInt16() / 32768f;
                        // The clip length counts frames, one sample per channel each.
                        AudioClip clip = AudioClip.Create(key, samples / Math.Max(1, channels), Math.Max(1, channels), rate, false);
                        clip.SetData(data, 0);
                        return clip;
                    }
                    else
                    {
                        // Chunks are padded to an even size.
                        reader.ReadBytes(length + (length & 1));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Le moteur décode un MP3 depuis une adresse de fichier, pas depuis un flux : la ressource
        /// est d'abord écrite dans <see cref="TempDir"/>.
        /// </summary>
        private static IEnumerator LoadMp3(Assembly assembly, string resource, string file, string key)
        {
            string path = Path.Combine(TempDir, assembly.GetName().Name + "_" + file);
            try
            {
                Directory.CreateDirectory(TempDir);
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (FileStream output = File.Create(path))
                {
                    stream.CopyTo(output);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[AudioBank] Écriture de « " + file + " » impossible : " + e.Message);
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path.Replace("\\", "/"), AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.Warning("[AudioBank] Lecture de « " + file + " » impossible : " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    clip.name = key;
                    Clips()[key] = clip;
                }
            }
        }
    }

    /// <summary>
    /// Objet caché qui porte les chargements MP3 et recopie les sons dans la banque du jeu :
    /// le gestionnaire audio n'existe qu'une fois la scène du jeu chargée, après les plug-ins.
    /// </summary>
    internal sealed class AudioBankPump : MonoBehaviour
    {
        private static AudioBankPump _instance;
        private object _bank;
        private int _copied = -1;

        internal static AudioBankPump Ensure()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("LycansAudioBank");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AudioBankPump>();
            return _instance;
        }

        private void Update()
        {
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            if (bank == null || bank.dictionary == null) return;
            Dictionary<string, AudioClip> clips = AudioBank.Clips();
            // Copied again only when the game's bank is a new one or new clips have arrived.
            if (ReferenceEquals(bank, _bank) && clips.Count == _copied) return;
            _bank = bank;
            _copied = clips.Count;
            foreach (KeyValuePair<string, AudioClip> entry in clips)
            {
                // The game's own sounds keep their name; a mod sound never replaces one.
                if (!bank.dictionary.ContainsKey(entry.Key)) bank.dictionary[entry.Key] = entry.Value;
            }
        }
    }
}
