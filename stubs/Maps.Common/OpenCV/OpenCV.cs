// Stand-in for the Maps common library's OpenCV wrapper (Maps.Common.OpenCV): feature matching, image
// rotation, focus-stack merging and pattern finding on image files, handed on to OpenCvSharp4 (with
// its linux-x64 native runtime).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    /// <summary>How far the second image lies from the first: pixels in X and Y, degrees of rotation.</summary>
    public class ImageOffset
    {
        public ImageOffset(double xOffset, double yOffset, double rOffset)
        {
            XOffset = xOffset;
            YOffset = yOffset;
            ROffset = rOffset;
        }

        public double XOffset { get; }
        public double YOffset { get; }
        public double ROffset { get; }
    }

    public interface IOpenCV
    {
        ImageOffset MatchFeatureAndOverwrite(string firstImageFile, string secondImageFile, int maxTrackablePoints, int minGoodMatches);
        void RotateImage(string imageFile, double degrees);
        void RotateImageKeepData(string imageFile, double degrees);
        void MergeFocusStack(List<string> imageFiles, string outputPath);
    }

    public class OpenCVWrapper : IOpenCV
    {
        /// <summary>
        /// Writes both files over as 8-bit greyscale, matches ORB features of the second image to the
        /// first and returns the rotation and shift that carry the second onto the first. Throws when
        /// fewer than minGoodMatches matches pass the ratio test or no transform is found.
        /// </summary>
        public ImageOffset MatchFeatureAndOverwrite(string firstImageFile, string secondImageFile, int maxTrackablePoints, int minGoodMatches)
        {
            using (var first = ReadGray8(firstImageFile))
            using (var second = ReadGray8(secondImageFile))
            using (var orb = ORB.Create(maxTrackablePoints))
            using (var firstDescriptors = new Mat())
            using (var secondDescriptors = new Mat())
            using (var matcher = new BFMatcher(NormTypes.Hamming))
            {
                Cv2.ImWrite(firstImageFile, first);
                Cv2.ImWrite(secondImageFile, second);
                orb.DetectAndCompute(first, null, out var firstPoints, firstDescriptors);
                orb.DetectAndCompute(second, null, out var secondPoints, secondDescriptors);
                if (firstPoints.Length < 2 || secondPoints.Length < 2)
                    throw new InvalidOperationException("Too few features to match.");
                var good = matcher.KnnMatch(secondDescriptors, firstDescriptors, 2)
                    .Where(m => m.Length == 2 && m[0].Distance < 0.75 * m[1].Distance)
                    .Select(m => m[0]).ToList();
                if (good.Count < minGoodMatches)
                    throw new InvalidOperationException(string.Format("Only {0} good matches, {1} needed.", good.Count, minGoodMatches));
                using (var from = InputArray.Create(good.Select(m => secondPoints[m.QueryIdx].Pt).ToArray()))
                using (var to = InputArray.Create(good.Select(m => firstPoints[m.TrainIdx].Pt).ToArray()))
                using (var transform = Cv2.EstimateAffinePartial2D(from, to))
                {
                    if (transform == null || transform.Empty())
                        throw new InvalidOperationException("No transform matches the features.");
                    double a = transform.At<double>(0, 0), b = transform.At<double>(1, 0);
                    return new ImageOffset(transform.At<double>(0, 2), transform.At<double>(1, 2), Math.Atan2(b, a) * 180 / Math.PI);
                }
            }
        }

        /// <summary>Turns the image about its centre, counter-clockwise for positive degrees, keeping its size; corners turned out are lost.</summary>
        public void RotateImage(string imageFile, double degrees)
        {
            using (var image = Cv2.ImRead(imageFile, ImreadModes.Unchanged))
            using (var matrix = Cv2.GetRotationMatrix2D(new Point2f(image.Cols / 2f, image.Rows / 2f), degrees, 1))
            using (var rotated = new Mat())
            {
                Cv2.WarpAffine(image, rotated, matrix, image.Size());
                Cv2.ImWrite(imageFile, rotated);
            }
        }

        /// <summary>Turns the image about its centre onto a canvas grown to hold all of it.</summary>
        public void RotateImageKeepData(string imageFile, double degrees)
        {
            using (var image = Cv2.ImRead(imageFile, ImreadModes.Unchanged))
            using (var matrix = Cv2.GetRotationMatrix2D(new Point2f(image.Cols / 2f, image.Rows / 2f), degrees, 1))
            using (var rotated = new Mat())
            {
                double radians = degrees * Math.PI / 180, cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
                var size = new Size((int)Math.Round(image.Cols * cos + image.Rows * sin), (int)Math.Round(image.Cols * sin + image.Rows * cos));
                matrix.Set(0, 2, matrix.At<double>(0, 2) + (size.Width - image.Cols) / 2.0);
                matrix.Set(1, 2, matrix.At<double>(1, 2) + (size.Height - image.Rows) / 2.0);
                Cv2.WarpAffine(image, rotated, matrix, size);
                Cv2.ImWrite(imageFile, rotated);
            }
        }

        /// <summary>Each output pixel comes from the image that is sharpest there (largest smoothed Laplacian).</summary>
        public void MergeFocusStack(List<string> imageFiles, string outputPath)
        {
            var images = imageFiles.Select(f => Cv2.ImRead(f, ImreadModes.Unchanged)).ToList();
            try
            {
                using (var merged = images[0].Clone())
                using (var best = new Mat(images[0].Size(), MatType.CV_32FC1, Scalar.All(-1)))
                {
                    foreach (var image in images)
                    {
                        using (var gray = new Mat())
                        using (var sharpness = new Mat())
                        using (var sharper = new Mat())
                        {
                            if (image.Channels() > 1)
                                Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                            else
                                image.CopyTo(gray);
                            Cv2.Laplacian(gray, sharpness, MatType.CV_32F, 3);
                            Cv2.Absdiff(sharpness, Scalar.All(0), sharpness);
                            Cv2.GaussianBlur(sharpness, sharpness, new Size(9, 9), 0);
                            Cv2.Compare(sharpness, best, sharper, CmpTypes.GT);
                            image.CopyTo(merged, sharper);
                            sharpness.CopyTo(best, sharper);
                        }
                    }
                    Cv2.ImWrite(outputPath, merged);
                }
            }
            finally
            {
                images.ForEach(i => i.Dispose());
            }
        }

        /// <summary>The image as one 8-bit grey channel, deeper images scaled down to it.</summary>
        internal static Mat ReadGray8(string file)
        {
            using (var image = Cv2.ImRead(file, ImreadModes.AnyDepth | ImreadModes.Grayscale))
            {
                if (image.Empty())
                    throw new System.IO.FileLoadException("Cannot read image " + file);
                var gray = new Mat();
                image.ConvertTo(gray, MatType.CV_8U, image.Depth() == MatType.CV_16U ? 1 / 257.0 : 1);
                return gray;
            }
        }
    }

    public class PatternImageFinderParameters
    {
        /// <summary>The least normalised correlation a hit needs.</summary>
        public double MinimumScore { get; set; } = 0.8;
        /// <summary>The pattern is tried turned by every multiple of this many degrees below 360.</summary>
        public double AngleStep { get; set; } = 360;
        public int MaximumResults { get; set; } = 100;
    }

    /// <summary>A hit: the pattern's centre in search-image pixels, its rotation in degrees and its score.</summary>
    public class PatternImageFinderResult
    {
        public PatternImageFinderResult(double x, double y, double r, double score)
        {
            X = x;
            Y = y;
            R = r;
            Score = score;
        }

        public double X { get; }
        public double Y { get; }
        public double R { get; }
        public double Score { get; }
    }

    /// <summary>Finds a pattern image in a search image by template matching at each angle step.</summary>
    public class PatternImageFinder
    {
        public event EventHandler<double> ProgressPercentChanged;

        /// <summary>Hits best first; a hit closer than half the pattern to a better one is dropped.</summary>
        public List<PatternImageFinderResult> Run(string searchImageFile, string patternImageFile, PatternImageFinderParameters parameters, CancellationToken cancellationToken)
        {
            var candidates = new List<PatternImageFinderResult>();
            using (var search = OpenCVWrapper.ReadGray8(searchImageFile))
            using (var pattern = OpenCVWrapper.ReadGray8(patternImageFile))
            {
                int steps = Math.Max(1, (int)Math.Ceiling(360 / parameters.AngleStep));
                for (int step = 0; step < steps && !cancellationToken.IsCancellationRequested; step++)
                {
                    double angle = step * parameters.AngleStep;
                    using (var matrix = Cv2.GetRotationMatrix2D(new Point2f(pattern.Cols / 2f, pattern.Rows / 2f), angle, 1))
                    using (var turned = new Mat())
                    using (var scores = new Mat())
                    {
                        Cv2.WarpAffine(pattern, turned, matrix, pattern.Size());
                        if (turned.Cols > search.Cols || turned.Rows > search.Rows)
                            continue;
                        Cv2.MatchTemplate(search, turned, scores, TemplateMatchModes.CCoeffNormed);
                        for (int y = 0; y < scores.Rows; y++)
                            for (int x = 0; x < scores.Cols; x++)
                            {
                                var score = scores.At<float>(y, x);
                                if (score >= parameters.MinimumScore)
                                    candidates.Add(new PatternImageFinderResult(x + pattern.Cols / 2, y + pattern.Rows / 2, angle, score));
                            }
                    }
                    ProgressPercentChanged?.Invoke(this, 100.0 * (step + 1) / steps);
                }
                var results = new List<PatternImageFinderResult>();
                double minDistance = Math.Min(pattern.Cols, pattern.Rows) / 2.0;
                foreach (var candidate in candidates.OrderByDescending(c => c.Score))
                {
                    if (results.Count >= parameters.MaximumResults)
                        break;
                    if (results.All(r => Math.Sqrt(Math.Pow(r.X - candidate.X, 2) + Math.Pow(r.Y - candidate.Y, 2)) >= minDistance))
                        results.Add(candidate);
                }
                return results;
            }
        }
    }
}
