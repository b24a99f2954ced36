using System;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

/// <summary>Per-document state shared across the session: the live SolidWorks objects and
/// measurement/export helpers.</summary>
public sealed class SwDocContext
{
    public ISldWorks Sw;
    public IModelDoc2 Doc;
    public IPartDoc Part;
    public ModelDocExtension Ext;
    public FeatureManager Fm;
    public SketchManager Skm;
    public IEquationMgr Eq;
    public System.Action<string> Log;
    /// <summary>Canonical angular equations are stored in degrees.</summary>
    public bool AngularEquationsInDegrees = true;
    public string ParameterMode = "preserve";

    public const string AngularEquationBindingNote =
        "equation binding kept numeric-only: document angular equation units could not be verified as degrees";

    public string DocTitle;
    public SwMeasure Measure;
    public SwExporter Exporter;
    /// <summary>The solid bodies each feature of this document owns, read when asked.</summary>
    public SwOwnedBodies Owned => new SwOwnedBodies(this);

    public SwDocContext()
    {
    }
}

/// <summary>What one document to produce, and where. <see cref="RunDir"/> is the per-run working
/// directory.</summary>
public sealed class SwExportOptions
{
    public string BundleDir, SavePath, RunDir;
    public string SolidWorksExe;  // explicit path to SLDWORKS.exe
    public Action<Executor.Core.ExportProgress> Progress;
    /// <summary>
    /// Defaults to a no-op so code can call Log without a null check. Progress has no such default
    /// and may be null.
    /// </summary>
    public Action<string> Log = _ => { };

    internal int SourceDepth;
    internal string SourceDocumentRoot;
    internal System.Collections.Generic.Dictionary<string, Executor.Core.ExportReport> BuiltPartSources;
    internal Executor.Core.PartSourceNames PartSourceNames;
    public string SourcePath;
    public bool AppendInPlace;
}

/// <summary>Refusal of one export step with a documented reason. The report message carries the
/// reason verbatim.</summary>
public sealed class SwStepFailure : System.Exception
{
    public SwStepFailure(string reason) : base(reason) { }
}

internal static class Vec3Sw
{
    /// <summary>
    /// Callers must treat a zero result as "no direction", since it is not a unit vector.
    /// </summary>
    public static Vec3 NormalizeOrZero(this Vec3 v)
    {
        double n = v.Length;
        // Lengths under 1e-12 return the zero vector instead of dividing, so a degenerate
        // direction never produces NaN or infinite components. For example, (3, 4, 0) has length 5
        // and becomes (0.6, 0.8, 0).
        return n < 1e-12 ? new Vec3(0, 0, 0) : new Vec3(v.X / n, v.Y / n, v.Z / n);
    }
}
