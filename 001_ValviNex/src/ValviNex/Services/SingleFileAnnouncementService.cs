/*
 * Builds spoken ticket-call announcements by cutting time ranges out of one source recording and
 * joining them. Init loads a label-to-time index, and CreateNumberCounterAudio turns a ticket and
 * counter number into a list of labelled ranges. MergeAudioSegments copies those ranges into a
 * temporary WAV and encodes it to MP3. With no output path, the MP3 is played and deleted
 * afterwards. A static semaphore makes playback from every instance of the class run one
 * announcement at a time.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio;
using NAudio.Wave;
using NAudio.Lame;

namespace ValviNex.Services
{
    public class SingleFileAnnouncementService
    {
        private string _sourceAudioPath;

        /// <summary>
        /// Stays null until Init runs, and the create path returns early while it is null or empty.
        /// </summary>
        private Dictionary<string, (double Start, double End)> _audioSegments;

        /// <summary>
        /// Static, so announcements from all instances share this one lock and play in turn instead
        /// of overlapping.
        /// </summary>
        static readonly SemaphoreSlim _playbackLock = new SemaphoreSlim(1, 1);

        private readonly ILogger<SignagePanelUpdateService> _logger;

        public SingleFileAnnouncementService(ILogger<SignagePanelUpdateService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Must run before any announcement is created; otherwise CreateNumberCounterAudioAsync
        /// returns without doing anything.
        /// </summary>
        public void Init(string sourceAudioPath, string indexFilePath)
        {        
            _sourceAudioPath = sourceAudioPath;
            _audioSegments = LoadAudioSegmentsFromFile(indexFilePath);
        }


        /// <summary>
        /// Each line is "start,end,label" in seconds, with a dot for the decimal point whatever the
        /// culture. Lines with fewer than three fields or unparsable times are skipped, and a
        /// repeated label keeps its last times. A read failure is logged and yields an empty map.
        /// </summary>
        private Dictionary<string, (double Start, double End)> LoadAudioSegmentsFromFile(string filePath)
        {
            Dictionary<string, (double Start, double End)> segments = new Dictionary<string, (double Start, double End)>();

            try
            {
                // خواندن همه خطوط فایل
                string[] lines = File.ReadAllLines(filePath);

                foreach (string line in lines)
                {
                    // حذف فضای خالی اضافی و جداسازی با کاما
                    string[] parts = line.Trim().Split(',');
                    if (parts.Length >= 3 &&
                        double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double start) &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                    {
                        string label = parts[2].Trim();
                        segments[label] = (start, end);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log message is only the method name; the exception carries the detail.
                _logger.LogError(ex, nameof(LoadAudioSegmentsFromFile));
            }

            return segments;
        }

        /// <summary>
        /// With an output path, the call blocks until the MP3 is written. Without one, the task is
        /// not awaited, so the call returns once the work reaches Task.Run. Errors are then only
        /// logged inside the async method.
        /// </summary>
        public void CreateNumberCounterAudio(int ticketNumber, int counterNumber, string outputPath = null)
        {
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                CreateNumberCounterAudioAsync(ticketNumber, counterNumber, outputPath).GetAwaiter().GetResult();
                return;
            }

            //fire and forget usine c# pattern
            CreateNumberCounterAudioAsync(ticketNumber, counterNumber, outputPath);
        }

        private async Task CreateNumberCounterAudioAsync(int ticketNumber, int counterNumber, string outputPath)
        {
            // Returns quietly when the target file already exists, or when Init has not supplied
            // segments or a source path.
            if ((!string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath)) ||
                _audioSegments is not {Count: >0 } || string.IsNullOrWhiteSpace(_sourceAudioPath) ) return;


            // A label missing from the index raises KeyNotFoundException from the dictionary
            // lookups below. It is caught here and logged, and no file is produced.
            try
            {
                // مجموعه قطعات لازم
                List<(double, double)> segmentsToMerge = new List<(double, double)>();
                segmentsToMerge.Add(_audioSegments["number"]); // عبارت «شماره»

                // قطعات مربوط به ticketNumber
                foreach (var seg in GetNumberSegments(ticketNumber))
                    segmentsToMerge.Add(seg);

                segmentsToMerge.Add(_audioSegments["counter"]); // عبارت «به باجه»

                // برای counterNumber از ۱ تا ۲۰ قابل پخش مستقیم است
                if (counterNumber >= 1 && counterNumber <= 20)
                {
                    // Counters 1 to 20 use their own recordings under a key with a star prefix.
                    // Counter 0, counters above 20 and negative counters are spelled out through
                    // GetNumberSegments.
                    string key = "*" + counterNumber.ToString();
                    segmentsToMerge.Add(_audioSegments[key]);
                }
                else
                {
                    foreach (var seg in GetNumberSegments(counterNumber))
                        segmentsToMerge.Add(seg);
                }

                // ادغام قطعات و پخش
                await Task.Run(() => MergeAudioSegments(segmentsToMerge, outputPath)).ConfigureAwait(false);
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(CreateNumberCounterAudio));
            }
        }


        /// <summary> محاسبه قطعات صوتی مربوط به یک عدد (۰ تا ۹۹۹۹) </summary>
        private List<(double Start, double End)> GetNumberSegments(int number)
        {
            // Builds the phrase from the largest place value down. A label with a "+" is the
            // joining form used when more digits follow; a label without it ends the number. For
            // example, 2345 gives "2", "1000+", "300+", "40+", "5". 1000 gives "1", "1000", and
            // 1500 gives "1", "1000+", "500".
            List<(double, double)> parts = new List<(double, double)>();

            // اگر عدد ۰ باشد
            if (number == 0)
            {
                parts.Add(_audioSegments["0"]);
                return parts;
            }

            // هزارها
            if (number >= 1000)
            {
                // Numbers of 10000 and above look up the thousands count as a whole, so 12000
                // needs labels "12" and "1000". A negative number matches no branch and yields an
                // empty list.
                int thousands = number / 1000;
                number %= 1000;
                parts.Add(_audioSegments[thousands.ToString()]);

                if (number == 0)
                {
                    parts.Add(_audioSegments["1000"]);
                    return parts;
                }
                else
                {
                    parts.Add(_audioSegments["1000+"]);
                }
            }

            // صدها
            if (number >= 100)
            {
                int hundreds = number / 100;
                number %= 100;
                if (number == 0)
                {
                    parts.Add(_audioSegments[hundreds + "00"]);
                    return parts;
                }
                else
                {
                    parts.Add(_audioSegments[$"{hundreds}00+"]);
                }
            }

            // دهگان
            if (number >= 10)
            {
                // Ten to nineteen each have their own recording, so no units part follows.
                if (number >= 10 && number <= 19)
                {
                    parts.Add(_audioSegments[number.ToString()]);
                    return parts;
                }
                else
                {
                    int tens = (number / 10) * 10;
                    number %= 10;
                    if (number == 0)
                    {
                        parts.Add(_audioSegments[$"{tens}"]);
                        return parts;
                    }
                    else
                    {
                        parts.Add(_audioSegments[$"{tens}+"]);
                    }
                }
            }

            // یکان
            if (number > 0)
                parts.Add(_audioSegments[number.ToString()]);

            return parts;
        }

        /// <summary> Merges the specified audio sound fragments and creates a new audio file. </summary>
        private void MergeAudioSegments(List<(double Start, double End)> segments, string outputPath)
        {
            // The temporary WAV and, when no path is given, the MP3 are both created in the system
            // temp folder under random names.
            string tempRoot = Path.GetTempPath();
            if (!Directory.Exists(tempRoot))
            {
                try { Directory.CreateDirectory(tempRoot); } catch { }
            }
            string tempWav = Path.Combine(tempRoot, Path.GetRandomFileName() + ".wav");
            try
            {
                using (var reader = new AudioFileReader(_sourceAudioPath))
                using (var writer = new WaveFileWriter(tempWav, reader.WaveFormat))
                {
                    foreach (var segment in segments)
                    {
                        var start = TimeSpan.FromSeconds(segment.Start);
                        var end = TimeSpan.FromSeconds(segment.End);
                        var duration = end - start;

                        // Seeks to the start of each range, so ranges can come in any order and
                        // can repeat.
                        reader.CurrentTime = start;
                        var remaining = duration;
                        // The buffer holds about 50 ms of audio, rounded down to whole sample
                        // frames. For 44100 Hz stereo float, 352800 bytes per second gives 17640
                        // bytes, already a multiple of the 8-byte frame.
                        int bufferSize = (int)(reader.WaveFormat.AverageBytesPerSecond * 0.05);
                        bufferSize -= bufferSize % reader.WaveFormat.BlockAlign;
                        byte[] buffer = new byte[bufferSize];

                        while (remaining > TimeSpan.Zero)
                        {
                            // Reads never go past the end of the range. When less than one frame
                            // remains, rounding gives zero and the loop stops, so it cannot spin
                            // forever.
                            int bytesToRead = (int)Math.Min(buffer.Length, remaining.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
                            bytesToRead -= bytesToRead % reader.WaveFormat.BlockAlign;
                            if (bytesToRead == 0) break;

                            int read = reader.Read(buffer, 0, bytesToRead);
                            if (read == 0) break;

                            writer.Write(buffer, 0, read);
                            // Remaining time is reduced by the bytes actually read, so a short
                            // read near the end of the source still counts correctly.
                            remaining -= TimeSpan.FromSeconds((double)read / reader.WaveFormat.AverageBytesPerSecond);
                        }
                    }
                }

                // اگر outputPath خالی بود، یک فایل temp برای MP3 بساز
                string actualOutputPath = outputPath;
                if (string.IsNullOrWhiteSpace(actualOutputPath))
                {
                    actualOutputPath = Path.Combine(tempRoot, Path.GetRandomFileName() + ".mp3");
                }

                // The WAV is reread and encoded to MP3 at a bitrate of 128.
                using (var reader = new AudioFileReader(tempWav))
                using (var writer = new LameMP3FileWriter(actualOutputPath, reader.WaveFormat, 128))
                {
                    reader.CopyTo(writer);
                }

                // اگر outputPath خالی بود، فایل mp3 رو پخش کن
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    // Only the temporary MP3 is played. PlayAudioFileAsync deletes the file after
                    // playback, so a caller-supplied output file is never removed.
                    PlayAudioFile(actualOutputPath);
                }
            }
            finally
            {
                // Runs whether merging and encoding succeed or fail.
                try { File.Delete(tempWav); } catch { }
            }
        }


        /// <summary>
        /// Plays an MP3 file
        /// </summary>
        /// <param name="mp3Path"></param>
        private void PlayAudioFile(string mp3Path)
        {
            //Fire and forget!
            PlayAudioFileAsync(mp3Path);
        }


        private async Task PlayAudioFileAsync(string mp3Path)
        {
            // Waits for any earlier announcement to finish before this one starts.
            await _playbackLock.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var reader = new AudioFileReader(mp3Path))
                {
                    using (var waveOut = new WaveOutEvent())
                    {
                        waveOut.Init(reader);
                        waveOut.Play();

                        // WaveOutEvent plays in the background, so the method polls every 50 ms to
                        // keep the reader and device alive until playback ends.
                        while (waveOut.PlaybackState == PlaybackState.Playing)
                        {
                            await Task.Delay(50).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(PlayAudioFile));
            }
            finally
            {
                // پاکسازی فایل پس از پخش
                try { File.Delete(mp3Path); } catch { }
                // Released in finally, so a failed playback does not block later announcements.
                _playbackLock.Release();
            }
        }

        
        
        
    }

    
}
