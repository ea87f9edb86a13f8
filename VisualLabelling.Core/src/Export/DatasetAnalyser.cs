using System.Collections.Generic;
using System.Linq;

using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>Descriptive statistics for one class inside the exported dataset.</summary>
/// <param name="ClassId">The stable integer written into every label file.</param>
/// <param name="Name">The human readable class name.</param>
/// <param name="Instances">Total instances across the whole dataset.</param>
/// <param name="TrainInstances">Instances that landed in the training split.</param>
/// <param name="ValInstances">Instances that landed in the validation split.</param>
/// <param name="TestInstances">Instances that landed in the test split.</param>
/// <param name="MedianAreaFraction">
/// The median object size as a fraction of the whole frame. A value of <c>0.01</c> means
/// the typical instance covers one percent of the image. This drives advice about
/// resizing.
/// </param>
public sealed record ClassStatistics(
    int ClassId,
    string Name,
    int Instances,
    int TrainInstances,
    int ValInstances,
    int TestInstances,
    double MedianAreaFraction);

/// <summary>One human readable observation the analyser thinks the user should know.</summary>
public sealed record DatasetWarning(string Message);

/// <summary>
/// Everything worth measuring about an export plan before anything touches the disk: how
/// many frames and instances each split holds, how the classes are distributed and where
/// the dataset is likely to be a problem.
/// </summary>
/// <param name="TotalImages">Exported frames across all three splits.</param>
/// <param name="TrainImages">Frames in the training split.</param>
/// <param name="ValImages">Frames in the validation split.</param>
/// <param name="TestImages">Frames in the test split.</param>
/// <param name="BackgroundImages">Exported frames that carry no annotations at all.</param>
/// <param name="TotalInstances">Total instances across every class.</param>
/// <param name="Classes">Per-class statistics, in ascending class id order.</param>
/// <param name="Warnings">Human readable issues to present alongside the statistics.</param>
public sealed record DatasetStatistics(
    int TotalImages,
    int TrainImages,
    int ValImages,
    int TestImages,
    int BackgroundImages,
    int TotalInstances,
    System.Collections.Generic.List<ClassStatistics> Classes,
    System.Collections.Generic.List<DatasetWarning> Warnings);

/// <summary>
/// Computes dataset statistics from an <see cref="ExportPlan"/> and derives the warnings
/// that tell the user what is wrong with their split.
/// </summary>
public static class DatasetAnalyser
{
    /// <summary>
    /// Below this fraction of the frame an object is considered tiny — such objects may
    /// vanish once the model resizes its input.
    /// </summary>
    public const double TinyObjectAreaFraction = 0.001;

    /// <summary>A class with fewer instances than this cannot be learned reliably.</summary>
    public const int SparseClassInstances = 10;

    /// <summary>
    /// The ratio between the most and least populous class before the dataset is reported as
    /// heavily imbalanced.
    /// </summary>
    public const int ImbalanceRatio = 20;

    /// <summary>Measures a plan without writing a single file.</summary>
    public static DatasetStatistics Compute(ExportPlan plan)
    {
        Dictionary<int, (int Train, int Val, int Test, List<double> Areas)> byClass = new();
        int totalInstances = 0;

        foreach (PlannedFrame frame in plan.Frames)
        {
            foreach (Services.EffectiveAnnotation effective in frame.Annotations)
            {
                // Annotations whose label has no class id are dropped from every count, including
                // the total.
                if (!plan.ClassIds.TryGetValue(effective.Track.LabelId, out int classId))
                {
                    continue;
                }

                (int Train, int Val, int Test, List<double> Areas) counts = byClass.TryGetValue(classId, out (int, int, int, List<double>) existing)
                    ? existing
                    : (0, 0, 0, new List<double>());

                switch (frame.Split)
                {
                    case DatasetSplit.Val: counts.Val++; break;
                    case DatasetSplit.Test: counts.Test++; break;
                    // Any split other than Val or Test is counted as training, matching how frames
                    // are bucketed here.
                    default: counts.Train++; break;
                }

                BoxGeometry? box = YoloFormatter.AabbOf(effective.Geometry);
                if (box is not null)
                {
                    // Widened to double before multiplying so large frame sizes cannot overflow
                    // int.
                    double frameArea = frame.Video.Width * (double)frame.Video.Height;
                    // A zero-sized video contributes no area, keeping the median free of division
                    // by zero.
                    if (frameArea > 0)
                    {
                        // Clamped to [0, 1]; a box spilling past the frame still counts as at most
                        // the whole image. Example: a 64x48 box on a 1920x1080 frame gives 3072 /
                        // 2073600 ≈ 0.0015.
                        counts.Areas.Add(System.Math.Clamp(box.W * box.H / frameArea, 0d, 1d));
                    }
                }

                // Counted even when no box or frame size was available, so Instances can exceed
                // the number of areas behind the median.
                byClass[classId] = counts;
                totalInstances++;
            }
        }

        List<ClassStatistics> classes = new();
        foreach (Label label in plan.Labels)
        {
            // Indexer rather than TryGetValue: every planned label is expected to have a class id,
            // otherwise this throws.
            int classId = plan.ClassIds[label.Id];
            (int Train, int Val, int Test, List<double> Areas) counts = byClass.TryGetValue(classId, out (int, int, int, List<double>) e)
                ? e
                : (0, 0, 0, new List<double>());

            classes.Add(new ClassStatistics(
                classId,
                label.Name,
                counts.Train + counts.Val + counts.Test,
                counts.Train,
                counts.Val,
                counts.Test,
                Median(counts.Areas)));
        }
        // Labels arrive in plan order; sorting keeps the documented ascending class id order.
        classes.Sort((a, b) => a.ClassId.CompareTo(b.ClassId));

        int trainImages = plan.Frames.Count(f => f.Split == DatasetSplit.Train);
        int valImages = plan.Frames.Count(f => f.Split == DatasetSplit.Val);
        int testImages = plan.Frames.Count(f => f.Split == DatasetSplit.Test);

        return new DatasetStatistics(
            plan.Frames.Count,
            trainImages,
            valImages,
            testImages,
            plan.BackgroundCount,
            totalInstances,
            classes,
            BuildWarnings(classes, trainImages, valImages, plan.BackgroundCount));
    }

    private static List<DatasetWarning> BuildWarnings(
        List<ClassStatistics> classes,
        int trainImages,
        int valImages,
        int backgroundImages)
    {
        List<DatasetWarning> warnings = new();
        // Classes with no instances are excluded so sparse, imbalance and median checks are not
        // flooded by unused ids, which get their own warning.
        List<ClassStatistics> populated = classes.Where(c => c.Instances > 0).ToList();

        if (trainImages == 0)
        {
            warnings.Add(new DatasetWarning("Nothing is in the training split — lower the validation or test share."));
        }

        if (valImages == 0)
        {
            warnings.Add(new DatasetWarning("The validation split is empty, so training will report no accuracy at all."));
        }

        foreach (ClassStatistics sparse in populated.Where(c => c.Instances < SparseClassInstances))
        {
            warnings.Add(new DatasetWarning(
                $"'{sparse.Name}' has only {sparse.Instances} instance(s) — too few to learn from reliably."));
        }

        // With an empty validation split the earlier warning already covers it, so per-class
        // messages would only repeat it.
        if (valImages > 0)
        {
            foreach (ClassStatistics missing in populated.Where(c => c.ValInstances == 0))
            {
                warnings.Add(new DatasetWarning(
                    $"'{missing.Name}' never appears in validation, so its accuracy will not be measured."));
            }
        }

        // A median of 0 means no area was measured, not a tiny object, so it is excluded.
        foreach (ClassStatistics tiny in populated.Where(
            c => c.MedianAreaFraction > 0 && c.MedianAreaFraction < TinyObjectAreaFraction))
        {
            warnings.Add(new DatasetWarning(
                $"'{tiny.Name}' objects are tiny — a median of {tiny.MedianAreaFraction:P2} of the frame. " +
                $"They may disappear when the model resizes its input."));
        }

        if (populated.Count > 1)
        {
            int most = populated.Max(c => c.Instances);
            int least = populated.Min(c => c.Instances);
            // Example: 200 against 10 hits the ratio of 20 and warns; 199 against 10 does not.
            if (least > 0 && most >= least * ImbalanceRatio)
            {
                // On ties the first class in id order is named.
                string majority = populated.First(c => c.Instances == most).Name;
                string minority = populated.First(c => c.Instances == least).Name;
                warnings.Add(new DatasetWarning(
                    $"Classes are heavily imbalanced: '{majority}' has {most} instances against " +
                    $"'{minority}' with {least}."));
            }
        }

        List<string> unused = classes.Where(c => c.Instances == 0).Select(c => c.Name).ToList();
        if (unused.Count > 0)
        {
            warnings.Add(new DatasetWarning(
                $"No instances of {string.Join(", ", unused.Select(n => $"'{n}'"))} — the class id is still " +
                $"reserved so existing models stay valid."));
        }

        if (backgroundImages == 0)
        {
            warnings.Add(new DatasetWarning(
                "No background frames. Adding some usually reduces false positives."));
        }

        return warnings;
    }

    /// <summary>
    /// Sorts the caller's list in place; returns 0 for an empty list, which the tiny-object check
    /// treats as unmeasured. Example: [0.2, 0.1, 0.4, 0.3] sorts to middle pair 0.2 and 0.3, giving
    /// 0.25.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        values.Sort();
        int middle = values.Count / 2;
        return values.Count % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2d;
    }
}
