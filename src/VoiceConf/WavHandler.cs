using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using SlimDX.Multimedia;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using NetDataLib;
using System.Net.NetworkInformation;

namespace VoiceConf
{
    // WavHandler for VCA.
    public class WavHandler
    {
        /// <summary>
        /// Format, file name and sample buffer are shared between playback setup and mixing, so
        /// each new load replaces what mixing sees. A save hands its own to the save thread.
        /// </summary>
        private WaveFormat waveFormat;
        private string fileName;
        private byte[] wavBytes;
        private int byteCount;

        public delegate void PlayFinishedHandler(object sender);
        public event PlayFinishedHandler PlayFinished;

        [DllImport("Shell32.dll", CharSet = CharSet.Auto)]
        public static extern uint ShellExecute(int hwnd, string operation, string file, string parameters, string directory, uint showCmd);

        public void OnPlayFinished(object sender)
        {
            if (PlayFinished != null)
            {
                PlayFinished(this);
            }
        }

        public bool isPlaying { get; set; }

        private bool repeat = true;
        /// <summary>
        /// Loads the fixed test tone for 8000 or 16000 Hz and leaves it looping. It returns false
        /// when the registry value is absent, the file is missing, or the loaded rate differs from
        /// the requested one.
        /// </summary>
        public bool SetWavFile(int sampleRate)
        {
            lock (threadLock)
            {
                byteCount = 0;
            }
            FileStream fs = null;
            try
            {
                // Any other rate leaves fileName as it was, so the previous file name is reused.
                if (sampleRate == 16000)
                {
                    fileName = "Test16kHz.wav";
                }
                else if (sampleRate == 8000)
                {
                    fileName = "Test8kHz.wav";
                }
                string directory = getVoiceApplicationDirectory();
                if (directory == null)
                {
                    return false;
                }
                string fullFileName = System.IO.Path.Combine(directory, fileName);
                if (File.Exists(fullFileName))
                {
                    fs = new FileStream(fullFileName, FileMode.Open, FileAccess.Read);
                    lock (threadLock)
                    {
                        loadWavFile(fs, out waveFormat, out wavBytes);
                    }
                    // loadWavFile always resamples to WaveParameters.SAMPLESEC. This check
                    // therefore only passes when the requested rate equals that value.
                    if (waveFormat.SamplesPerSecond == sampleRate)
                    {
                        ClientWarningManager.get().reportTrace("Wav input file set to: " + fileName);
                        repeat = true;
                        return true;
                    }
                    else
                    {
                        ClientWarningManager.get().reportTrace("Samplerate mismatch for Wav input file: " + fileName);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                ClientWarningManager.get().reportTrace(String.Format("Could not open/read wav file {0}. Error {1}", fileName, e.Message));
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        public string getVoiceApplicationDirectory()
        {
            // The third argument of Registry.GetValue is only returned when the key exists but the
            // value does not. It is null, as for a missing key, which the caller treats as failure.
            object o = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Zalrevel Medical\\Zalrevel Instructor Application", "VoiceConferenceApplication", null);
            if (o == null)
            {
                return null;
            }
            return o.ToString();
        }

        /// <summary>
        /// Play the sound file on the specified file name only once 
        /// </summary>
        /// <param name="fileName">The file name including full path</param>
        /// <param name="offsetMs">The offset into the file in milliseconds to start play from</param>
        /// <param name="soundlength">The length of the sample in milliseconds (Zero if error occured)</param>
        /// <param name="forceNewConversion">Whether or not to force a new conversion of the audio, even if it exists in cache. Default false</param>
        /// <returns>A result ground the play attempt</returns>
        internal PlayResult PlayOnce(string fileName, int offsetMs, out long soundlength, bool forceNewConversion = false)
        {
            // First convert the audio file to sample rate of Instructor and correct format.
            this.fileName = GetConvertedVersion(fileName, forceNewConversion);

            // Playback is stopped before the new buffer is loaded, so MixNextBytes does not mix
            // from a half-replaced wavBytes.
            lock (threadLock)
            {
                byteCount = 0;
                isPlaying = false;
                repeat = false;
            }

            FileStream fs = null;
            try
            {
                fs = new FileStream(this.fileName, FileMode.Open, FileAccess.Read);
                loadWavFile(fs, out waveFormat, out wavBytes);
                // Pad short samples up to a minimum length of 10000 bytes
                if (wavBytes.Length < 10000)
                {
                    byte[] newBytes = new byte[10000];
                    Buffer.BlockCopy(wavBytes, 0, newBytes, 0, wavBytes.Length);
                    wavBytes = newBytes;
                }

                ClientWarningManager.get().reportTrace("Wav input file set to: " + this.fileName);
                lock (threadLock)
                {

                    // Length in ms is bytes * 1000 / bytes per second, for example 64000 * 1000 /
                    // 32000 = 2000 ms. The product is taken as long, since as int it overflows
                    // beyond about 2.1 million bytes, roughly 67 s at 32000 B/s.
                    soundlength = (((long)wavBytes.Length * 1000) / waveFormat.AverageBytesPerSecond);
                    // Check for offset outside of current file
                    if (offsetMs >= soundlength)
                    {
                        ClientWarningManager.get().reportTrace("Offset is outside of sample");
                        return PlayResult.OffsetOutsideRange;
                    }
                    // For example, 32000 * 1500 / 1000 = 48000 bytes. With mono 16-bit data this
                    // is always even, so it stays on a sample boundary. The product is taken as long
                    // for offsets beyond about 67 s.
                    int offsetBytes = (int)(((long)waveFormat.AverageBytesPerSecond * offsetMs) / 1000);
                    byteCount = offsetBytes;
                    isPlaying = true;
                    repeat = false;
                }
                return PlayResult.Success;
            }
            catch (Exception e)
            {

                ClientWarningManager.get().reportTrace(String.Format("Could not open/read wav file {0}. Error {1}", this.fileName, e.Message));
                soundlength = 0;
                return PlayResult.FileAccessError;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds the loaded sample into an outgoing packet of 16-bit little-endian PCM. The packet's
        /// format argument is not used, so both sides are assumed to share the loaded format.
        /// </summary>
        public byte[] MixNextBytes(byte[] data, WaveFormat VCAwaveFormat)
        {
            int dataOriginalLength = data.Length;
            byte[] resultat = (byte[])data.Clone();
            try {
                lock (threadLock)
                {
                    // ConfigManager.wavTxFromFile forces mixing even when nothing is playing or
                    // repeating. In that case wavBytes must already be loaded.
                    if (isPlaying || repeat || ConfigManager.wavTxFromFile)
                    {
                        // Check if EoS
                        if (byteCount >= wavBytes.Length)
                        {
                            ClientWarningManager.get().reportTrace(String.Format("End of sample reached"));
                            if (repeat)
                            {
                                // Start over from the beginning
                                byteCount = 0;
                            }
                            else
                            {
                                isPlaying = false;
                                OnPlayFinished(this);
                                return data;
                            }
                        }
                        // All samples are in 2-bytes Little Endian (least significant byte first)
                        // Check for end of sample data in each packet (the rest keeps the caller's audio)
                        int length = Math.Min(dataOriginalLength, wavBytes.Length - byteCount);
                        for (int i = 0; i < length; i += 2)
                        {
                            // Mix the two data arrays into a new which is to be played (or used elsewhere).
                            // Check for over/underflow on the arrays.
                            float total = (float)BitConverter.ToInt16(data, i) + (float)BitConverter.ToInt16(wavBytes, byteCount + i);
                            // The sum of two Int16 values can exceed the Int16 range, so it is
                            // clipped to that range before the cast.
                            BitConverter.GetBytes((Int16)Math.Round(Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, total)))).CopyTo(resultat, i);
                        }
                        // byteCount only ever advances by an even length, keeping reads aligned to
                        // 2-byte samples.
                        byteCount += length;
                    }
                    else
                    {
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                ClientWarningManager.get().reportTrace(String.Format("Exception: " + e.ToString()));
                return data;
            }
            return resultat;
        }

        // Save selected parts of the received audio stream to wav file (for debug/trace). 
        public void SaveWaveFile(WaveFormat wf, byte[] wavBytes, string fileName)
        {
            // Invoke a new thread to save the wav file.
            Thread saveWaveFileProcThread = new Thread(saveWaveFileProc);
            saveWaveFileProcThread.IsBackground = true;
            saveWaveFileProcThread.Name = "WavSave";
            saveWaveFileProcThread.Priority = ThreadPriority.BelowNormal;
            saveWaveFileProcThread.Start(new object[] { wf, wavBytes, fileName });
        }

        /// <summary>
        /// Writes a 44-byte canonical RIFF/WAVE header followed by the raw data, using the format,
        /// data and file name that SaveWaveFile hands over.
        /// </summary>
        private void saveWaveFileProc(object state)
        {
            WaveFormat waveFormat = (WaveFormat)((object[])state)[0];
            byte[] wavBytes = (byte[])((object[])state)[1];
            string fileName = (string)((object[])state)[2];
            // empty 44 bytes header (saved later in function).
            byte[] headerbytes = new byte[44];
            MemoryStream ms = new System.IO.MemoryStream(headerbytes, 0, 44, true);
            UTF8Encoding enc = new UTF8Encoding();

            FileStream fs = null;

            // Audio format code: always PCM.
            Int16 audioFormat = 1;

            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                fs = new FileStream(fileName, FileMode.Create);
                // Header taken from:
                // http://www.codeproject.com/KB/audio-video/wav_file_read_write.aspx
                // Write the header bytes to file
                ms.Write(enc.GetBytes("RIFF"), 0, 4);
                // The RIFF size is the data length plus the 36 header bytes that follow this
                // field. For 32000 data bytes it is 32036.
                ms.Write(BitConverter.GetBytes(wavBytes.Length + 36), 0, 4);
                ms.Write(enc.GetBytes("WAVE"), 0, 4);
                ms.Write(enc.GetBytes("fmt "), 0, 4);
                ms.Write(BitConverter.GetBytes(16), 0, 4);
                // The audio format code 1 (PCM) comes from the audioFormat local, which is 1.
                ms.Write(BitConverter.GetBytes(audioFormat), 0, 2); // PCM but can be anything
                ms.Write(BitConverter.GetBytes(waveFormat.Channels), 0, 2);
                ms.Write(BitConverter.GetBytes(waveFormat.SamplesPerSecond), 0, 4);
                ms.Write(BitConverter.GetBytes(waveFormat.AverageBytesPerSecond), 0, 4);
                ms.Write(BitConverter.GetBytes(waveFormat.BlockAlignment), 0, 2);
                ms.Write(BitConverter.GetBytes(waveFormat.BitsPerSample), 0, 2);
                ms.Write(enc.GetBytes("data"), 0, 4);
                ms.Write(BitConverter.GetBytes(wavBytes.Length), 0, 4);
                // write the header prefixed to the data on the file
                fs.Write(headerbytes, 0, headerbytes.Length);

                // write the actual data to the file
                fs.Write(wavBytes, 0, wavBytes.Length);
            }
            catch (Exception e)
            {
                ClientWarningManager.get().reportError(String.Format("Error saving file {0}. Error {1}", fileName, e.Message));
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                ms.Close();
                ms.Dispose();
                // This trace runs in finally, so it is logged even when the save failed.
                ClientWarningManager.get().reportTrace("RX Rec Wav file saved to: " + fileName);
            }
        }

        internal void Pause()
        {
            isPlaying = !isPlaying;
        }

        // The wave file should be PCM with 1 or 2 channels.
        // Expand 8 bit samples to 16 bit signed ints. Mix 2 channel down to 1.
        // Convert to Instructor samplerate (16k).
        // Return 16> 16bit samples in waveFormat.
        public static void loadWavFile(FileStream fs, out WaveFormat waveFormat, out byte[] fileWavData)
        {
            try
            {
                // Open file and extract wav parameters
                BinaryReader r = new BinaryReader(fs);

                // Chunk id: should be "RIFF"
                r.ReadInt32(); // chunkID
                int fileSize = r.ReadInt32();
                r.ReadInt32(); // riffType

                // Riff chunk id: should be "fmt "
                r.ReadInt32(); // fmtID
                int fmtSize = r.ReadInt32(); // fmt chunk bytes

                // Format (should be 1 for PCM)
                r.ReadInt16(); // fmtCode
                Int16 channels = r.ReadInt16();
                Int32 sampleRate = r.ReadInt32(); // sname.Sampconvertrate;
                r.ReadInt32(); // fmtAvgBPS
                Int16 fmtBlkAlign = r.ReadInt16();
                Int16 bitDepth = r.ReadInt16(); // bit per sample

                // Counts bytes after the fmt chunk header so the chunk scan can stop at the RIFF
                // size.
                int bytePos = 16;
                if (fmtSize == 18)
                {
                    // Read any extra values of the format header (should be 0 for PCM)
                    int fmtExtraSize = r.ReadInt16();
                    r.ReadBytes(fmtExtraSize);
                    bytePos += 2; // fmtExtraSize
                }

                // Skip any chunks (e.g. "fact") until the "data" chunk
                Int32 subChunk2ID = 0;
                Int32 subChunk2Size = 0;
                // 0x61746164 is "data" read as a little-endian Int32. If the loop ends without
                // finding it, subChunk2Size still holds the size of the last chunk read.
                while (subChunk2ID != 0x61746164 && bytePos < fileSize)
                {
                    //ascii for "data"
					subChunk2ID = r.ReadInt32();
					subChunk2Size = r.ReadInt32();
                    if (subChunk2ID != 0x61746164)
					{
						// skip ahead to next block
						r.ReadBytes(subChunk2Size);
						bytePos += 8 + subChunk2Size;
					}
                }

                waveFormat = new WaveFormat();

                // should now be at start of "data"
                if (bitDepth == 8)
                {
                    // read in 8 bit samples (offset by 2^7=128 samples) and convert to 16bit signed
                    byte[] fileWavData8 = r.ReadBytes(subChunk2Size);
                    fileWavData = new byte[fileWavData8.Length * 2];
                    // Expand to 16 bit (& convert to signed)
                    bytePos = 0;
                    foreach (byte sample in fileWavData8)
                    {
                        // 8-bit WAV samples are unsigned, with 128 as silence. Subtracting 128 and
                        // shifting left by 8 maps 0..255 to -32768..32512.
                        BitConverter.GetBytes((Int16)((sample - 128) << 8)).CopyTo(fileWavData, bytePos);
                        bytePos += 2;
                    }

                    // Doubling block alignment keeps bytes-per-frame right once each 8-bit sample
                    // becomes 2 bytes.
                    waveFormat.BlockAlignment = (short)(fmtBlkAlign * 2);
                }
                else
                {
                    // Read 16 bit PCM data
                    fileWavData = r.ReadBytes(subChunk2Size);
                    waveFormat.BlockAlignment = fmtBlkAlign;
                }
                waveFormat.BitsPerSample = 16;

                // Combine/Mix all channels down to 1 channel.
                // Dump the rest of the channels after down mixing
                if (channels > 1)
                {
                    // The channel sum is divided by the channel count, so it stays in the Int16
                    // range.
                    byte[] wavDataMonoOut = new byte[fileWavData.Length / channels];
                    for (int byteC = 0; byteC < wavDataMonoOut.Length; byteC += 2)
                    {
                        // Add the individual channels
                        float totalAudio = 0;
                        for (int channel = 0; channel < channels; channel++)
                        {
                            // Frames are interleaved. Output sample n reads input bytes
                            // n*2*channels + channel*2, because byteC is already n*2.
                            totalAudio += BitConverter.ToInt16(fileWavData, (byteC * channels) + (channel * 2));
                        }
                        BitConverter.GetBytes((Int16)Math.Round(totalAudio / channels)).CopyTo(wavDataMonoOut, byteC);
                    }
                    fileWavData = wavDataMonoOut;
                }
                waveFormat.Channels = 1;    // Forced to 1 mono channel.

                // Resample audio the need be. First version resampled audio-file to the
                // sample rate of VCA/VCO. This does not work with a sampling rate of 8000 Hz
                // or 44100 Hz, because the hardware does not support this
                // Second version resamples audio-file to sample rate of instructor (16000 Hz)
                waveFormat.SamplesPerSecond = WaveParameters.SAMPLESEC;     // 16000Hz
                // WaveParameters.SAMPLESEC is the target rate. Lower rates are upsampled by linear
                // interpolation and higher rates by dropping samples.
                if (sampleRate < waveFormat.SamplesPerSecond)
                {
                    // Need To Upsample to 16K
                    float ratio = ((float)waveFormat.SamplesPerSecond / (float)sampleRate);
                    // The output length is rounded down to an even byte count. For 8 kHz input,
                    // ratio 2, 1000 bytes become 2000.
                    byte[] upSampledWav = new byte[((int)(((float)fileWavData.Length * ratio)) / 2) * 2];
                    // Calculate 2bytes at a time (increments of 2 bytes)
                    for (int byteC = 0; byteC < upSampledWav.Length; byteC += 2)
                    {
                        // Mathematics of the below naive resample
                        // Position is where the sample lies in original file
                        // Add 2 bytes to position to find next sample
                        // Calculate how far in between the two samples we are and interpolate it prior to storing in new array
                        float tmpPos = (byteC / 2) / ratio;
                        float partial = 0;
                        int pos = (int) (tmpPos);
                        partial = tmpPos - pos;

                        // Handle very lastsample
                        BitConverter.GetBytes((Int16)Math.Round(BitConverter.ToInt16(fileWavData, pos * 2) * (1 - partial) +
                            BitConverter.ToInt16(fileWavData, Math.Min((pos * 2) + 2, fileWavData.Length - 2)) * partial)).CopyTo(upSampledWav, byteC);
                    }
                    fileWavData = upSampledWav;
                }
                else if (sampleRate > waveFormat.SamplesPerSecond)
                {
                    // Need To Downsample to 16K
                    float ratio = ((float)sampleRate / (float)waveFormat.SamplesPerSecond);
                    byte[] downSampledWav = new byte[((int)(((float)fileWavData.Length / ratio)) / 2) * 2];
                    for (int byteC = 0; byteC < downSampledWav.Length; byteC += 2)
                    {
                        // Position is where the sample lies in original file.
                        BitConverter.GetBytes(BitConverter.ToInt16(fileWavData, (int)((byteC / 2) * ratio) * 2)).CopyTo(downSampledWav, byteC);
                    }
                    fileWavData = downSampledWav;
                }
                // The output is always mono 16-bit, so 16000 Hz gives 32000 bytes per second.
                waveFormat.AverageBytesPerSecond = waveFormat.SamplesPerSecond * 2;
            }
            catch (Exception WavErr)
            {
                ClientWarningManager.get().reportException(WavErr, "Error opening/reading.");
                waveFormat = new WaveFormat();
                fileWavData = null;
            }
            finally
            {
                // eof/cleanup
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Gets converted version of the audio file. Checks cache if such a version canno be created and uses that instead.
        /// </summary>
        /// <param name="filename">The path of the source audio file</param>
        /// <param name="forceNew">Whether or not to always create a new converted version, overwriting cache. Default false</param>
        /// <returns>The path of the converted version (in temp/VCA/AudioConversion), or the original file upon error</returns>
        public static string GetConvertedVersion(string filename, bool forceNew = false)
        {
            string outputFile = ConvertedFilePath(filename);

            if(forceNew || !File.Exists(outputFile))
            {
                outputFile = ConvertAudio(filename);
            }

            return outputFile;
        }

        /// <summary>
        /// The cache path of a source's converted version. The cache is keyed by the base file name
        /// and a hash of the full path, so sources with the same name in different folders, or with
        /// different extensions, are cached apart.
        /// </summary>
        private static string ConvertedFilePath(string filename)
        {
            return Path.Combine(GetConvertedAudioFolderPath(), Path.GetFileNameWithoutExtension(filename) + "_" + Path.GetFullPath(filename).GetHashCode().ToString("X8") + ".wav");
        }

        /// <summary>
        /// Converts audio track and puts it in the audio conversion folder. Only converts if target does not already exist
        /// </summary>
        /// <param name="filename">The sound file to convert.</param>
        /// <returns>The path of the converted file, or the original file upon error</returns>
        public static string ConvertAudio(string filename)
        {
            string converterPath = GetAudioConverterPath();
            string opusPath = GetOpusDecoderPath();

            if (converterPath == null)
            {
                ClientWarningManager.get().reportTrace("File could not be converted to standard format. Audio conversion application not found");
                return filename;
            }

            string folder = GetConvertedAudioFolderPath();
            string outputFile = ConvertedFilePath(filename);


            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Paths with characters above 255, or with cmd metacharacters, are copied to a fixed
            // name first. Only plain paths are put into the cmd.exe command line.
            bool containsUnicode = ContainsUnicodeCharacters(filename);
            bool useTempCopy = containsUnicode || ContainsCommandCharacters(filename);

            string inputFile = filename;
            string output = outputFile;
            if (useTempCopy)
            {
                // The fixed temp names are shared, so two conversions at the same time would
                // overwrite each other.
                inputFile = Path.Combine(folder, "SoundToConvert.wav");
                output = Path.Combine(folder, "SoundConverted.wav");

                try
                {
                    if (File.Exists(inputFile))
                    {
                        File.Delete(inputFile);
                    }

                    if(File.Exists(output))
                    {
                        File.Delete(output);
                    }

                    File.Copy(filename, inputFile);
                }
                catch (Exception e)
                {
                    ClientWarningManager.get().reportTrace(String.Format("File could not be converted to standard format. Access denied.", e.ToString()));
                    return filename;
                }
            }

            ProcessStartInfo exter = new ProcessStartInfo();
            exter.CreateNoWindow = true;
            exter.UseShellExecute = false;
            exter.FileName = "cmd.exe";
            exter.WorkingDirectory = Path.GetDirectoryName(inputFile);
            exter.WindowStyle = ProcessWindowStyle.Hidden;
            exter.RedirectStandardOutput = true;

            if (Path.GetExtension(filename) == ".opus")
            {
                // opusdec decodes to WAV on stdout, and SoX reads it from stdin with "-". The
                // outer quotes wrap the whole pipeline for cmd /C.
                exter.Arguments = String.Format("/C \"\"{0}\" \"{1}\" --force-wav --rate 16000 --quiet - | \"{2}\" -t wav - --rate 16k -b 16 -c 1 \"{3}\"\"",
                    opusPath,
                    inputFile,
                    converterPath, // Path to SoX.exe
                    output
                    );
            }
            else
            {
                // SoX output options set 16 kHz, 16-bit, mono, which matches what loadWavFile
                // produces without further resampling.
                exter.Arguments = String.Format("/C \"\"{0}\" \"{1}\" --rate 16k -b 16 -c 1 \"{2}\"\"",
                    converterPath, // Path to SoX.exe
                    inputFile,
                    output
                    );
            }

            try
            {
                using (Process convrt = new Process())
                {
                    DateTime startTime = DateTime.Now;
                    TimeSpan spent = DateTime.Now - startTime;
                    convrt.StartInfo = exter;
                    convrt.Start();

                    // This busy-waits for up to 10 s. A timed-out cmd.exe is killed with the
                    // converter it started, and a failed conversion returns the original file.
                    while(!convrt.HasExited && spent.TotalMilliseconds < 10000)
                    {
                        spent = DateTime.Now - startTime;
                    }

                    if(spent.TotalMilliseconds >= 10000)
                    {
                        Process.Start(new ProcessStartInfo("taskkill.exe", "/F /T /PID " + convrt.Id) { CreateNoWindow = true, UseShellExecute = false });
                        ClientWarningManager.get().reportTrace("File could not be converted to standard format. Timeout.");
                        return filename;
                    }

                    if (convrt.ExitCode != 0)
                    {
                        return filename;
                    }
                }
            }
            catch (Exception e)
            {
                return filename;
            }

            // The converted file is moved from the fixed temp name to the cache name. Move replaces
            // a cached file with that name, for example after a forced reconversion.
            if(useTempCopy && !Move(output, outputFile))
            {
                // Move it to the specified destinated. This is done because .NET can not write directly to the file specified (the same way as a regular .cmd script can).
                ClientWarningManager.get().reportTrace("File could not be converted to standard format. Access denied");
                return filename;
            }

            GC.Collect();
            return outputFile;
        }

        /// <summary>
        /// Moves the file, replacing the destination
        /// </summary>
        /// <param name="from">The source path</param>
        /// <param name="to">The destination path</param>
        /// <returns>True if the move succeeded. False upon exception</returns>
        private static bool Move(string from, string to)
        {
            try
            {
                if (File.Exists(to))
                {
                    File.Delete(to);
                }
                File.Move(from, to);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the given input contains any unicode characters, which is required for the sox.exe program to work properly
        /// </summary>
        /// <param name="input">The input string</param>
        /// <returns>True if the string contains a unicode character, false otherwise.</returns>
        public static bool ContainsUnicodeCharacters(string input)
        {
            // Any character above Latin-1 counts as unicode here.
            return input.Any(c => c > 255);
        }

        /// <summary>
        /// Checks if the given input contains characters that the command interpreter would expand or interpret
        /// </summary>
        /// <param name="input">The input string</param>
        /// <returns>True if the string contains such a character, false otherwise.</returns>
        private static bool ContainsCommandCharacters(string input)
        {
            return input.IndexOfAny(new[] { '%', '!', '^', '&', '"' }) >= 0;
        }

        /// <summary>
        /// Gets the path of the audio converter tool
        /// </summary>
        /// <returns>The full path of the audio conversion tool</returns>
        public static string GetAudioConverterPath()
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "converters\\sox.exe");
        }

        public static string GetOpusDecoderPath()
        {
            string path = GetAudioConverterPath();
            if (path == null)
            {
                return null;
            }
            return System.IO.Path.GetDirectoryName(path) + System.IO.Path.DirectorySeparatorChar + "opusdec.exe";
        }

        /// <summary>
        /// Gets path of the folder for temporary directory where the audio conversions are stored
        /// </summary>
        /// <returns>The path</returns>
        public static string GetConvertedAudioFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "temp" +
                    Path.DirectorySeparatorChar + "VCA" + Path.DirectorySeparatorChar + "AudioConversion";
        }

        /// <summary>
        /// Asynchrounous method for clearning audio conversion folder
        /// </summary>
        public static void StartClearingAudioConversionFolder()
        {
            // Invoke a new thread to clean up audio conversion folder
            Thread thread = new Thread(ClearAudioConversionFolder);
            thread.IsBackground = true;
            thread.Name = "WavClear";
            thread.Start();
        }

        /// <summary>
        /// Clears the audio conversion folder
        /// </summary>
        private static void ClearAudioConversionFolder()
        {
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(GetConvertedAudioFolderPath());
            if (di.Exists)
            {
                foreach (FileInfo file in di.GetFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception) { /* its ok, we just wont clear that specific file and hope other filse are deleted in the meantime */ }
                }
            }
        }

        private object threadLock = new object();
    }
}
