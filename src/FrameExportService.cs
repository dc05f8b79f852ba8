/*
 * Turns an export request into a list of frame timestamps, gives each captured frame a file name,
 * estimates disk space for the whole run, and can combine captured frames into one contact-sheet
 * image saved as PNG. The plan is built from the mode, playhead, video duration and either an A–B
 * range or the whole video, and it carries the timestamps that the naming, estimating and
 * rendering steps then use. Every timestamp stays at least 50 ms before the end of the video, or
 * at its midpoint when the video is shorter than 100 ms. Returned bitmaps are frozen, so other
 * threads can read them.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GlassVideoPlayer
{
    internal static class FrameExportService
    {
        public const int MaximumSeriesFrames = 2000;
        public const int MaximumContactSheetFrames = 100;
        private const int MaximumBitmapDimension = 16000;

        public static bool TryCreatePlan(
            FrameExportMode mode,
            double currentMs,
            double durationMs,
            bool useAbRange,
            double aMs,
            double bMs,
            double intervalSeconds,
            int requestedCount,
            out FrameExportPlan? plan,
            out string error)
        {
            plan = null;
            error = string.Empty;
            if (!double.IsFinite(durationMs) || durationMs <= 0)
            {
                error = "Длительность видео ещё не определена.";
                return false;
            }

            const double edgeMs = 50;
            // For a 10,000 ms video, end is 9,950; for a 60 ms video, start is 30 and end is 30.
            double start = Math.Min(edgeMs, durationMs / 2);
            double end = Math.Max(0, durationMs - start);

            if (mode == FrameExportMode.Current)
            {
                // A NaN or infinite playhead becomes 0 before clamping, so this mode always
                // succeeds once the duration is known.
                double value = Math.Clamp(Sanitize(currentMs), 0, end);
                plan = new FrameExportPlan(mode, value, value, new[] { value });
                return true;
            }

            double rangeStart;
            double rangeEnd;
            if (useAbRange)
            {
                // A and B are checked as given, before clamping, and B must be strictly after A.
                if (!double.IsFinite(aMs) || !double.IsFinite(bMs) || aMs < 0 || bMs <= aMs)
                {
                    error = "Для диапазона нужны корректные точки A и B.";
                    return false;
                }

                // If both points lie past end, they clamp to the same value, and the length check
                // below rejects the range.
                rangeStart = Math.Clamp(aMs, 0, end);
                rangeEnd = Math.Clamp(bMs, 0, end);
            }
            else
            {
                rangeStart = 0;
                rangeEnd = end;
            }

            if (rangeEnd <= rangeStart)
            {
                error = "Выбранный диапазон слишком короткий.";
                return false;
            }

            if (mode == FrameExportMode.Interval)
            {
                // Accepts intervals from 0.04 seconds up to 86,400 seconds.
                if (!double.IsFinite(intervalSeconds) || intervalSeconds is < 0.04 or > 86400)
                {
                    error = "Интервал должен быть от 0,04 секунды до 24 часов.";
                    return false;
                }

                double intervalMs = intervalSeconds * 1000;
                // For a 0–9,950 ms range and a 2-second interval, floor(9,950 / 2,000) + 1 = 5
                // frames at 0, 2,000, 4,000, 6,000 and 8,000 ms. The count is checked against the
                // limit before any array is allocated.
                double estimate = Math.Floor((rangeEnd - rangeStart) / intervalMs) + 1;
                if (estimate > MaximumSeriesFrames)
                {
                    error = $"Получится {estimate:N0} кадров. Увеличь интервал: за один запуск можно создать до {MaximumSeriesFrames:N0}.";
                    return false;
                }

                int count = (int)estimate;
                var timestamps = new double[count];
                for (int index = 0; index < count; index++)
                    timestamps[index] = Math.Min(rangeEnd, rangeStart + index * intervalMs);
                plan = new FrameExportPlan(mode, rangeStart, rangeEnd, timestamps);
                return true;
            }

            // Count and contact-sheet modes both share this path; only a contact sheet is capped
            // at 100 frames.
            int limit = mode == FrameExportMode.ContactSheet ? MaximumContactSheetFrames : MaximumSeriesFrames;
            if (requestedCount is < 1 || requestedCount > limit)
            {
                error = $"Количество кадров должно быть от 1 до {limit:N0}.";
                return false;
            }

            var values = new double[requestedCount];
            if (requestedCount == 1)
                values[0] = rangeStart + (rangeEnd - rangeStart) / 2;
            else
            {
                // Timestamps are spread evenly and include both ends: 5 frames over 0–1,000 ms
                // gives a step of 250 and times 0, 250, 500, 750, 1,000. The last one is set to
                // rangeEnd exactly, so rounding cannot drift it.
                double step = (rangeEnd - rangeStart) / (requestedCount - 1);
                for (int index = 0; index < requestedCount; index++)
                    values[index] = index == requestedCount - 1 ? rangeEnd : rangeStart + index * step;
            }
            plan = new FrameExportPlan(mode, rangeStart, rangeEnd, values);
            return true;
        }

        public static string BuildOutputFileName(string template, string videoStem, int index, int total, double timeMs, double? fps,
            FrameImageFormat format, bool addTimecode, bool addFrameNumber, bool contactSheet)
        {
            template = string.IsNullOrWhiteSpace(template) ? "{video}" : template.Trim();
            // Token presence is recorded before replacement, so the optional suffixes below are
            // not added a second time when the template already places them.
            bool templateHasIndex = ContainsToken(template, "index");
            bool templateHasTimecode = ContainsToken(template, "timecode");
            bool templateHasFrame = ContainsToken(template, "frame");
            // Falls back to 25 fps when the rate is missing, not positive, 1000 or higher, or not
            // finite.
            double frameRate = fps.HasValue && fps.Value is > 0 and < 1000 && double.IsFinite(fps.Value)
                ? fps.Value
                : 25;
            // For 2,000 ms at 25 fps this gives round(50) = 50.
            long frameNumber = Math.Max(0, (long)Math.Round(Math.Max(0, timeMs) * frameRate / 1000));

            string result = ReplaceToken(template, "video", videoStem);
            // The index is 1-based and zero-padded to at least 4 digits, or to the digit count of
            // total: a total of 12,345 gives 5-digit indexes.
            result = ReplaceToken(result, "index", (index + 1).ToString($"D{Math.Max(4, total.ToString(CultureInfo.InvariantCulture).Length)}",
                CultureInfo.InvariantCulture));
            result = ReplaceToken(result, "timecode", FormatFileTimecode(timeMs));
            result = ReplaceToken(result, "frame", frameNumber.ToString("D8", CultureInfo.InvariantCulture));
            // The date comes from the local clock at each call, so names within one run can differ
            // in this part.
            result = ReplaceToken(result, "date", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));

            if (addTimecode && !templateHasTimecode)
                result += "_" + FormatFileTimecode(timeMs);
            if (addFrameNumber && !templateHasFrame)
                result += "_f" + frameNumber.ToString("D8", CultureInfo.InvariantCulture);
            // In a multi-frame run where the template has no index, an index suffix is added to
            // keep names apart.
            if (total > 1 && !templateHasIndex)
                result += "_" + (index + 1).ToString($"D{Math.Max(4, total.ToString(CultureInfo.InvariantCulture).Length)}",
                        CultureInfo.InvariantCulture);
            if (contactSheet)
                result += "_contact-sheet";

            result = SanitizeFileName(result);
            // The cut can leave spaces or dots at the end, so these are trimmed again.
            if (result.Length > 180)
                result = result[..180].TrimEnd(' ', '.');
            if (string.IsNullOrWhiteSpace(result))
                result = contactSheet ? "contact-sheet" : $"frame_{index + 1:D4}";
            // The extension is added after truncation, so the 180-character cap never cuts it off.
            return result + GetExtension(format);
        }

        public static long EstimateRequiredBytes(FrameExportPlan plan, int width, int height, FrameImageFormat format)
        {
            // Dimensions are clamped so that odd inputs still give a bounded estimate.
            width = Math.Clamp(width, 320, MaximumBitmapDimension);
            height = Math.Clamp(height, 180, MaximumBitmapDimension);
            double pixels = (double)width * height;
            double bytesPerPixel = format switch
            {
                FrameImageFormat.Png => 1.25,
                FrameImageFormat.Jpeg => 0.35,
                _ => 0.28
            };

            // Each frame is counted as at least 256 KiB. A contact sheet adds at least 2 MiB more.
            double total = Math.Max(256 * 1024, pixels * bytesPerPixel) * plan.TimestampsMs.Count;
            if (plan.IsContactSheet)
                total += Math.Max(2 * 1024 * 1024, pixels * Math.Min(plan.TimestampsMs.Count, 16) * 0.45);
            // Adds a 35% margin, with a floor of 1 MiB. Example: 10 PNG frames at 1920×1080 give
            // 2,073,600 × 1.25 × 10 × 1.35 = 34,992,000 bytes.
            return (long)Math.Clamp(total * 1.35, 1024.0 * 1024.0, long.MaxValue / 4);
        }

        public static BitmapSource LoadThumbnail(string path, int decodePixelWidth = 360)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // With OnLoad, the file is fully read during EndInit, so it is not kept open after the
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            // Only the width is set, so the decoded height scales in proportion.
            bitmap.DecodePixelWidth = Math.Clamp(decodePixelWidth, 80, 720);
            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        public static BitmapSource CreateContactSheet(IReadOnlyList<ContactSheetFrame> frames, int requestedColumns, string title)
        {
            if (frames.Count == 0)
                throw new InvalidOperationException("Для контактного листа нет кадров.");

            // Allows 1 to 10 columns, and never more columns than there are frames.
            int columns = Math.Clamp(requestedColumns, 1, Math.Min(10, frames.Count));
            int rows = (int)Math.Ceiling(frames.Count / (double)columns);

            const int gap = 12;
            const int margin = 22;
            // 15,956 is the 16,000-pixel limit minus both 22-pixel margins.
            const int maximumRowWidth = 15956;
            // heightRatio ends up as the largest height-to-width ratio among the frames, so every
            // tile is tall enough for the tallest frame.
            double maximumAspect = Math.Max(0.15, frames.Max(frame => frame.Bitmap.PixelWidth / (double)Math.Max(1, frame.Bitmap.PixelHeight)));
            double heightRatio = 1 / maximumAspect;
            foreach (ContactSheetFrame frame in frames)
                heightRatio = Math.Max(heightRatio, frame.Bitmap.PixelHeight / (double)Math.Max(1, frame.Bitmap.PixelWidth));

            int tileWidth = (maximumRowWidth - gap * (columns - 1)) / columns;
            // The 102 pixels are the 80-pixel title band plus the bottom margin; 30 more are taken
            // away below for each tile's label strip.
            double tileHeightLimit = (MaximumBitmapDimension - 102d - gap * (rows - 1)) / rows;
            // Uses the smallest of 360, the column width and the height-limited width. For 16:9
            // frames in 4 columns and 3 rows, this gives 360 × 203 images and a 1520 × 825 sheet.
            int imageWidth = Math.Clamp((int)Math.Floor(Math.Min(360d, Math.Min(tileWidth, (tileHeightLimit - 30d) / heightRatio))), 80, 360);
            int imageHeight = Math.Max(45, (int)Math.Ceiling(imageWidth * heightRatio));

            int tileHeight = imageHeight + 30;
            int sheetWidth = margin * 2 + columns * imageWidth + (columns - 1) * gap;
            int sheetHeight = 80 + 22 + rows * tileHeight + (rows - 1) * gap;
            // The clamp to at least 80 can push past the limit, so the size is checked again here.
            if (sheetWidth > MaximumBitmapDimension || sheetHeight > MaximumBitmapDimension)
                throw new InvalidOperationException("Контактный лист слишком большой. Уменьши количество кадров или увеличь число столбцов.");

            // At 96 DPI one drawing unit is one pixel, so the layout numbers map directly onto the
            // bitmap.
            var target = new RenderTargetBitmap(sheetWidth, sheetHeight, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(12, 14, 20)), null, new Rect(0, 0, sheetWidth, sheetHeight));
                var titleText = CreateText(title, 22, Brushes.White, FontWeights.SemiBold);
                context.DrawText(titleText, new System.Windows.Point(margin, 22));

                for (int index = 0; index < frames.Count; index++)
                {
                    int column = index % columns;
                    int row = index / columns;
                    int x = margin + column * (imageWidth + gap);
                    int y = 80 + row * (tileHeight + gap);
                    context.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(25, 28, 38)),
                        new Pen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 1),
                        new Rect(x, y, imageWidth, tileHeight), 8, 8);

                    BitmapSource frame = frames[index].Bitmap;
                    // Each frame is scaled to fit inside its image box without distortion, then
                    // centred.
                    double ratio = Math.Min(imageWidth / (double)frame.PixelWidth, imageHeight / (double)frame.PixelHeight);
                    double drawWidth = Math.Max(1, frame.PixelWidth * ratio);
                    double drawHeight = Math.Max(1, frame.PixelHeight * ratio);
                    context.DrawImage(frame, new Rect(x + (imageWidth - drawWidth) / 2, y + (imageHeight - drawHeight) / 2,
                        drawWidth, drawHeight));

                    var label = CreateText($"{index + 1:D2}   {FormatDisplayTimecode(frames[index].TimeMs)}",
                        13, new SolidColorBrush(Color.FromRgb(220, 222, 232)), FontWeights.SemiBold);
                    context.DrawText(label, new System.Windows.Point(x + 10, y + imageHeight + 7));
                }
            }

            // This runs after the using block, because the drawing context must be closed before
            // its content can be rendered.
            target.Render(visual);
            target.Freeze();
            return target;
        }

        public static void SaveBitmapAsPng(BitmapSource bitmap, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // CreateNew throws if the file already exists, so an existing file is never
            // overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }

        /// <summary>
        /// Any format other than Png or Jpeg gets the .webp extension.
        /// </summary>
        public static string GetExtension(FrameImageFormat format) => format switch
        {
            FrameImageFormat.Png => ".png",
            FrameImageFormat.Jpeg => ".jpg",
            _ => ".webp"
        };

        public static string FormatDisplayTimecode(double timeMs)
        {
            var time = TimeSpan.FromMilliseconds(Math.Max(0, Sanitize(timeMs)));
            // Hours come from TotalHours, so times past a day do not wrap: 3,723,004 ms becomes
            // 01:02:03.004.
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";
        }

        private static FormattedText CreateText(string text, double size, Brush brush, FontWeight weight)
            => new(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, weight, FontStretches.Normal),
                size, brush, 1);

        private static string FormatFileTimecode(double timeMs)
            => FormatDisplayTimecode(timeMs).Replace(':', '-').Replace('.', '-');

        private static bool ContainsToken(string template, string token)
            => template.Contains("{" + token + "}", StringComparison.OrdinalIgnoreCase);

        private static string ReplaceToken(string input, string token, string value)
            => System.Text.RegularExpressions.Regex.Replace(input, @"\{" + System.Text.RegularExpressions.Regex.Escape(token) + @"\}",
                _ => value, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static string SanitizeFileName(string name)
        {
            foreach (char invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');
            return name.Trim().TrimEnd('.');
        }

        /// <summary>
        /// NaN and infinities become 0; finite values pass through unchanged.
        /// </summary>
        private static double Sanitize(double value) => double.IsFinite(value) ? value : 0.0;
    }
}
