/*
 * Keeps the latest GPS position, altitude and subject distance from live data and stamps them,
 * with capture times, into an image's EXIF tags when a picture is saved. The parsing service's
 * DataDefined event feeds SetTag, which records each value with the time it arrived. A one-second
 * timer resets any value older than ten seconds to its default, so a stale position is not
 * written. WriteFileWithExifAsync loads or takes an image, and WriteTags copies a locked snapshot
 * of Tags onto it by value type before saving. One lock guards Tags and the timestamps across the
 * event, timer and writer threads.
 */
using ExifLibrary;
using SoldeNia.WPF.Shared.DefinedData;
using SymeBex.Extras;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Tuple = System.Runtime.CompilerServices.ITuple;

namespace DravaFen.Services
{
    public class ExifService
    {
        /// <summary>
        /// Elapsed fires every 1000 ms on a thread-pool thread, which is why every tag access takes
        /// syncRoot.
        /// </summary>
        private readonly Timer cleanupTimer = new(1000);
        /// <summary>
        /// Time each tag was last set from live data; defaults are stamped DateTime.MaxValue so
        /// they never expire.
        /// </summary>
        private readonly Dictionary<ExifTag, DateTime> tagTimestamps = [];
        /// <summary>
        /// A live value not refreshed within 10 seconds reverts to its default.
        /// </summary>
        private readonly TimeSpan ttl = TimeSpan.FromSeconds(10);
        private readonly Func<bool> isFlashEnabled;
        private readonly object syncRoot = new();

        /// <summary>
        /// Each value is a string, a double, or a three-part degrees/minutes/seconds tuple, and
        /// WriteTags picks how to write it from that runtime type.
        /// </summary>
        public ObservableDictionary<ExifTag, object> Tags { get; } = [];

        public ExifService( IDataDefinitionParsingService exifParsingService,
                            Func<bool> isFlashEnabled)
        {
            // Live data arrives as name/value string dictionaries; the tags set below start at
            // their defaults, so Tags holds them before any data comes in.
            exifParsingService.DataDefined += ExifParsingService_DataDefined;

            // GPSLatitude
            SetTagDefault(ExifTag.GPSLatitude);
            // GPSLatitudeRef
            SetTagDefault(ExifTag.GPSLatitudeRef);
            // GPSLongitude
            SetTagDefault(ExifTag.GPSLongitude);
            // GPSLongitudeRef
            SetTagDefault(ExifTag.GPSLongitudeRef);
            // GPSAltitude
            SetTagDefault(ExifTag.GPSAltitude);
            // GPSAltitudeRef
            SetTagDefault(ExifTag.GPSAltitudeRef);

            // SubjectDistance
            SetTagDefault(ExifTag.SubjectDistance);

            this.isFlashEnabled = isFlashEnabled;

            cleanupTimer.Elapsed += CleanupTimer_Elapsed;
            cleanupTimer.Start();
        }

        public async Task WriteFileWithExifAsync(string path, Stream stream, DateTimeOffset dateTime)
        {
            FileInfo fileInfo = new(path);
            // The target folder is created first so the later save can write the file.
            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            ImageFile file = await ImageFile.FromStreamAsync(stream);
            await WriteFileWithExifAsync(path, file, dateTime);
        }

        public async Task WriteFileWithExifAsync(string path, ImageFile file, DateTimeOffset dateTime)
        {
            // Tags are stamped onto the in-memory image before it is saved to path.
            WriteTags(file, dateTime);

            await file.SaveAsync(path);
        }

        private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (syncRoot)
            {
                // ToList copies the expired entries before SetTagDefault edits the dictionary.
                // Example: a latitude set at time t is reset at the first tick after t + 10 s.
                IEnumerable<KeyValuePair<ExifTag, DateTime>> kvps = tagTimestamps.Where(d => d.Value < DateTime.Now - ttl).ToList();
                if (kvps.Any())
                {
                    foreach (KeyValuePair<ExifTag, DateTime> kvp in kvps)
                    {
                        SetTagDefault(kvp.Key);
                    }
                }
            }
        }

        private void ExifParsingService_DataDefined(object? sender, Dictionary<string, string> e)
        {
            foreach(KeyValuePair<string, string> kvp in e)
            {
                // Keys are matched exactly and unknown keys are ignored; a value that fails to
                // parse skips only that key, through continue.
                switch(kvp.Key)
                {
                    case "Depth":
                        {
                            if(!double.TryParse(kvp.Value, out double result))
                            {
                                continue;
                            }
                            // Depth is written as an altitude below the reference: ref "1" with
                            // the parsed number.
                            SetTag(ExifTag.GPSAltitudeRef, "1");
                            SetTag(ExifTag.GPSAltitude, result);
                        }
                        break;
                    case "OrthometricHeight":
                        {
                            // When the same message carries Depth, Depth sets the altitude and
                            // OrthometricHeight is ignored, whatever the key order.
                            if(e.ContainsKey("Depth"))
                            {
                                continue;
                            }
                            if(!double.TryParse(kvp.Value, out double value))
                            {
                                continue;
                            }
                            // Negative heights get ref "1" and others get "0"; WriteTags writes
                            // only the magnitude, so -12.5 becomes altitude 12.5 with ref 1.
                            SetTag(ExifTag.GPSAltitudeRef, value < 0 ? "1" : "0");
                            SetTag(ExifTag.GPSAltitude, value);
                        }
                        break;
                    case "Latitude":
                        {
                            (uint deg, uint min, float sec) = GPSCoordinateFromString(kvp.Value);
                            // Stored as a (uint, uint, float) tuple that WriteTags turns into
                            // three EXIF rationals; an unparsable string stores (0, 0, 0).
                            SetTag(ExifTag.GPSLatitude, (deg, min, sec));
                        }
                        break;
                    case "LatitudeRef":
                        {
                            SetTag(ExifTag.GPSLatitudeRef, kvp.Value);
                        }
                        break;
                    case "Longitude":
                        {
                            (uint deg, uint min, float sec) = GPSCoordinateFromString(kvp.Value);
                            SetTag(ExifTag.GPSLongitude, (deg, min, sec));
                        }
                        break;
                    case "LongitudeRef":
                        {
                            SetTag(ExifTag.GPSLongitudeRef, kvp.Value);
                        }
                        break;
                    // Three source keys all feed SubjectDistance; when several arrive in one
                    // message, whichever is processed last wins.
                    case "SubjectDistance":
                    case "AltitudeMeter":
                    case "Altitude":
                        {
                            if(!double.TryParse(kvp.Value, out double value))
                            {
                                continue;
                            }
                            SetTag(ExifTag.SubjectDistance, value);
                        }
                        break;
                }
            }
        }

        private double GetDegrees(string value)
        {
            Match match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");

            if (!match.Success)
            {
                return 0;
            }

            double seconds = double.Parse(match.Groups[2].Value);

            if(!string.IsNullOrEmpty(match.Groups[3].Value))
            {
                seconds += double.Parse("0." + match.Groups[3].Value);
            }

            return int.Parse(match.Groups[1].Value) + (seconds / 60D);
        }

        private string GetTag(ExifTag tag)
        {
            if (Tags.ContainsKey(tag))
            {
                return Tags[tag] as string;
            }

            return string.Empty;
        }

        /// <summary>
        /// The regex takes the last two whole digits as minutes and up to three digits before them
        /// as degrees, and the fraction of the minutes becomes seconds. Example "4916.45": degrees
        /// 49, minutes 16, seconds 0.45 × 60 = 27.
        /// </summary>
        private (uint deg, uint minutes, float seconds) GPSCoordinateFromString(string value)
        {
            Match match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");

            if (!match.Success)
            {
                return default;
            }

            if(!uint.TryParse(match.Groups[1].Value, out uint degree))
            {
                return default;
            }
            if(!uint.TryParse(match.Groups[2].Value, out uint minutes))
            {
                return default;
            }

            // With no fraction, seconds stays 0; a failed parse also leaves 0, because TryParse
            // sets its out value to 0.
            float seconds = 0;
            if (!string.IsNullOrEmpty(match.Groups[3].Value) &&
                float.TryParse("0." + match.Groups[3].Value, out seconds))
            {
                seconds *= 60;
            }

            return (degree, minutes, seconds);
        }

        private (float deg, float minutes, float seconds) GPSCoordinateFromString_Old(string value)
        {
            Match match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");

            if (!match.Success)
            {
                return default;
            }

            if(!int.TryParse(match.Groups[1].Value, out int degree))
            {
                return default;
            }
            if(!int.TryParse(match.Groups[2].Value, out int minutes))
            {
                return default;
            }

            float seconds = 0;
            if (!string.IsNullOrEmpty(match.Groups[3].Value) &&
                float.TryParse("0." + match.Groups[3].Value, out seconds))
            {
                seconds *= 60;
            }

            return (degree, minutes, seconds);
        }

        /// <summary>
        /// Each live update refreshes the timestamp, so the cleanup timer keeps the value for
        /// another 10 seconds.
        /// </summary>
        private void SetTag(ExifTag tag, object val)
        {
            lock (syncRoot)
            {
                if (Tags.ContainsKey(tag))
                {
                    Tags[tag] = val;
                }
                else
                {
                    Tags.Add(tag, val);
                }

                if (tagTimestamps.ContainsKey(tag))
                {
                    tagTimestamps[tag] = DateTime.Now;
                }
                else
                {
                    tagTimestamps.Add(tag, DateTime.Now);
                }
            }
        }

        private void SetTagDefault(ExifTag tag)
        {
            // The altitude ref defaults to "1" rather than the Undetected marker, so it is still
            // written to files when no altitude is known.
            string defaultValue = tag == ExifTag.GPSAltitudeRef ? "1" : "Undetected";
            lock (syncRoot)
            {
                if (Tags.ContainsKey(tag))
                {
                    Tags[tag] = defaultValue;
                }
                else
                {
                    Tags.Add(tag, defaultValue);
                }

                if (tagTimestamps.ContainsKey(tag))
                {
                    tagTimestamps[tag] = DateTime.MaxValue;
                }
                else
                {
                    tagTimestamps.Add(tag, DateTime.MaxValue);
                }
            }
        }

        private void WriteTags(ImageFile f, DateTimeOffset dateTime)
        {
            // Flash is written only when the callback returns true at write time.
            bool isFlashEnabled = this.isFlashEnabled();
            if(isFlashEnabled)
            {
                // Flash
                try
                {
                    f.Properties.Set(ExifTag.Flash, isFlashEnabled ? "1" : "0");
                }
                catch { }
            }

            // The date and software tags share one try, so a failure stops the rest of this block,
            // but the tag loop below still runs.
            try
            {
                // DateTime
                f.Properties.Set(ExifTag.DateTime, dateTime.DateTime);

                // DateTimeDigitized
                f.Properties.Set(ExifTag.DateTimeDigitized, dateTime.DateTime);

                // DateTimeOriginal
                f.Properties.Set(ExifTag.DateTimeOriginal, dateTime.DateTime);

                // Software
                f.Properties.Set(ExifTag.Software, "SoldeNia DVR+");
            }
            catch { }

            List<KeyValuePair<ExifTag, object>> snapshot;
            lock (syncRoot)
            {
                // Copied under the lock, so the timer or the data event can change Tags while the
                // image is being written.
                snapshot = Tags.ToList();
            }

            foreach (KeyValuePair<ExifTag, object> kvp in snapshot)
            {
                object o = kvp.Value;

                if (o is String)
                {
                    var s = o as string;
                    // Empty strings and the "Undetected" default, in any letter case, leave the
                    // file's tag untouched.
                    if (!string.IsNullOrEmpty(s) && s.ToLower() != "undetected")
                    {
                        // Each tag write has its own catch, so one rejected tag does not stop the
                        // others.
                        try
                        {
                            f.Properties.Set(kvp.Key, s);
                        }
                        catch { }
                    }
                    continue;
                }

                if (o is Double)
                {
                    double d = (double)o;
                    try
                    {
                        // SubjectDistance
                        if (kvp.Key == ExifTag.SubjectDistance)
                        {
                            // Negative distances are written as 0.
                            d = Math.Max(0, d);
                        }
                        // The altitude's sign is written as GPSAltitudeRef.
                        if (kvp.Key == ExifTag.GPSAltitude)
                        {
                            d = Math.Abs(d);
                        }
                        f.Properties.Set(kvp.Key, d);
                    } catch { }
                    continue;
                }

                // A three-float tuple is written as degrees, minutes and seconds through the
                // library's three-value overload.
                if (o is Tuple && ((Tuple)o).Length == 3 &&
                    ((Tuple)o)[0] is float && ((Tuple)o)[1] is float && ((Tuple)o)[2] is float)
                {
                    (float deg, float minutes, float seconds) = ((float, float, float))o;
                    try
                    {
                        f.Properties.Set(kvp.Key, deg, minutes, seconds);
                    }
                    catch { }
                    continue;
                }

                if (o is Tuple && ((Tuple)o).Length == 3 &&
                    ((Tuple)o)[0] is uint && ((Tuple)o)[1] is uint && ((Tuple)o)[2] is float)
                {
                    (uint deg, uint minutes, float seconds) = ((uint, uint, float))o;
                    // Degrees and minutes become n/1, and seconds keep six decimals as
                    // micro-units: 27.0 seconds becomes 27000000/1000000.
                    MathEx.UFraction32[] values =
                    {
                        new(deg, 1),
                        new(minutes, 1),
                        new((uint)(seconds * 1000000f), 1000000)
                    };
                    try
                    {
                        f.Properties.Set(new ExifURationalArray(kvp.Key, values));
                    }
                    catch { }
                }
            }
        }
    }
}
