/*
 * Runs a diagnostic on how a SolidWorks part's thread depth follows its parent feature, its owned
 * child dimension and a linear global equation. The pinned source is checked against an identity
 * JSON and copied into a fresh folder. The code then binds to the instance with the given process
 * id, opens the copy and drives the parent depth and the linear global through set values. It
 * restores them, saves, reopens and checks the depth, recording every phase in one JSON fixture.
 * Lazily built local harness and probe objects share the open document and the original depth. The
 * census, equation-parsing, row-reading and hole-input helpers below support such probes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swcommands;
using SolidWorks.Interop.swconst;
using JO = ElveVel.Executor.Core.JsonValue.Object;
using JA = ElveVel.Executor.Core.JsonValue.Array;
using JN = ElveVel.Executor.Core.JsonValue.Number;
using JS = ElveVel.Executor.Core.JsonValue.String;
using JB = ElveVel.Executor.Core.JsonValue.Bool;

namespace ElveVel.Executor.SolidWorks
{
	// Disposable native probes only. They never mutate protected model sources.
	public static partial class SwFixture
	{
		// Native swUserPreferenceToggle_e value switched by the display snapshots.
		const int DisplayPreferenceToggle = 32;

		// A pinned source is copied and only the copy is edited. Snapshots are
		// taken around each parent depth and linear global edit; the copy is then
		// restored, saved and reopened, and the source's bytes and timestamp
		// must be unchanged afterwards.
		public static JO ProbeWizardThreadDepth(int pid, string source, string identityPath, string output)
		{
			// Paths are made absolute so the open-document checks compare full paths. The output
			// path must not exist yet, either as a file or as a directory.
			source = Path.GetFullPath(source); output = Path.GetFullPath(output);
			if (!File.Exists(source) || !File.Exists(identityPath) || Directory.Exists(output) || File.Exists(output))
				throw new SwExportFailure("precondition", "thread-depth probe needs pinned source/identity and fresh output");
			// The cast throws if the identity JSON is not an object. The source hash and
			// write-time ticks captured next are the baseline that the finally block compares
			// against.
			var id = (JO)Json.Parse(File.ReadAllText(identityPath));
			var sha = SwIntake.Sha256OfFile(source);
			var stamp = File.GetLastWriteTimeUtc(source).Ticks;
			if (id.Get("source_sha256").AsString() != sha) throw new SwExportFailure("source_mismatch", "thread-depth source bytes differ from identity");
			// The parent reference is the base64 form of a persist reference. An empty decoded
			// array is rejected together with a blank configuration.
			var config = id.Get("configuration").AsString(); var parentReference = Convert.FromBase64String(id.Get("parent_feature_reference").AsString());
			if (string.IsNullOrWhiteSpace(config) || parentReference.Length == 0) throw new SwExportFailure("precondition", "thread-depth identity requires configuration and parent reference");
			Directory.CreateDirectory(output);
			// A "N"-format GUID is 32 hex digits without hyphens, so every run gets its own
			// folder. Passing overwrite false to File.Copy means an existing file there throws
			// instead of being replaced.
			var root = Path.Combine(output, "owned_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
			var working = Path.Combine(root, Path.GetFileName(source)); File.Copy(source, working, false);
			// The copy is hashed again, so a copy that differs in any byte from the pinned bytes
			// stops the run before any edit.
			if (SwIntake.Sha256OfFile(working) != sha) throw new SwExportFailure("source_mismatch", "thread-depth copy differs from pinned bytes");
			Action<string> log = Log;
			var fixture = new JO();
			fixture.Add("schema", new JS("wizard_thread_depth_diagnostic.v1"));
			fixture.Add("target_pid", new JN(pid, isInteger: true));
			fixture.Add("source_sha256", new JS(sha));
			fixture.Add("identity_sha256", new JS(SwIntake.Sha256OfFile(identityPath)));
			fixture.Add("working_path", new JS(working));
			fixture.Add("inherited_export_stamp_status", new JS("stale diagnostic provenance; not authority"));
			var phases = new JA();
			fixture.Add("phases", phases);
			// Binding alone is not enough: the bound instance must also report the requested
			// process id.
			var sw = SwRot.BindByPid(pid, 5000, log);
			if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "explicit thread-depth instance unavailable");
			// The document count and active title are recorded so the finally block can check that
			// no document leaked and can reactivate the user's document.
			var baselineCount = sw.GetDocumentCount();
			var activeBaselineTitle = (sw.ActiveDoc as IModelDoc2)?.GetTitle();
			// The local functions below capture these locals. The nullable ones let the cleanup
			// tell how far the run got, for example whether there is a display toggle to restore.
			IModelDoc2 doc = null; bool? originalTrace = null; double? originalDepth = null; bool restoredBeforePersistedSave = false; JO originalProperties = null; string ownedReference = null; string linearName = null; JA originalState = null;
			MultiThreadDepthHarness harness = null; ThreadDepthProbe depth = null;
			fixture.Add("baseline_document_count", new JN(baselineCount, isInteger: true));
			// The borrowed session is disposed only after the inner try/catch/finally, including
			// its guards, has finished.
			using (SwSession.BorrowForFixture(sw, output, log))
			{
			try
			{
				// The copy keeps the source's file name. An open source, or any open document
				// whose title matches it with the extension removed and case ignored, would
				// therefore collide with it.
				if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "original thread-depth source is already open");
				foreach (var open in SwCom.Objs(sw.GetDocuments()).OfType<IModelDoc2>())
				{
					var title = Path.GetFileNameWithoutExtension(open.GetTitle());
					if (string.Equals(title, Path.GetFileNameWithoutExtension(source), StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("precondition", "an existing document title conflicts with owned copy");
				}
				Open();
				// The toggle is read before any display change, so both the SetDisplay call below
				// and the cleanup can put it back.
				originalTrace = doc.GetUserPreferenceToggle(DisplayPreferenceToggle);
				// The cast requires the snapshot's ThreadDepth to be a JSON number. Its value is
				// the target for the reopen check.
				originalDepth = ((JN)PartSnapshot("baseline_current").Get("ThreadDepth")).Value;
				originalState = EquationState("baseline_parent_child_dimension");
				// The off and on snapshots show how the display preference affects the readings.
				// The preference is then returned to its original value before any edit.
				SetDisplay(false);
				PartSnapshot("baseline_display_off");
				SetDisplay(true);
				PartSnapshot("baseline_display_on");
				SetDisplay(originalTrace.Value);
				// Labels are millimetre integers. For example, .018 × 1000 is formatted with "0"
				// as "18", giving "depth_18" and "after_parent_18" even when the product has a
				// floating-point tail.
				foreach (var meters in new[] { .018, .020, .022 })
				{
					set_parent_depth(meters, "depth_" + (meters * 1000).ToString("0", CultureInfo.InvariantCulture));
					full_snapshot("after_parent_" + (meters * 1000).ToString("0", CultureInfo.InvariantCulture));
				}
				// The linear global is driven only to the outer values, 18 and 22 mm, each
				// followed by a full snapshot.
				foreach (var meters in new[] { .018, .022 })
				{
					set_linear_global(meters, "linear_" + (meters * 1000).ToString("0", CultureInfo.InvariantCulture));
					full_snapshot("after_linear_" + (meters * 1000).ToString("0", CultureInfo.InvariantCulture));
				}
				// The "restored" label makes full_snapshot restore the parent depth and dimension
				// first. The flag is set only after that call returns.
				full_snapshot("restored");
				restoredBeforePersistedSave = true;
				SetDisplay(originalTrace.Value);
				// Save status and warnings are recorded, and the diagnostic is written, before the
				// check. This way a failed save is still documented on disk.
				int saveStatus = 0, saveWarnings = 0; var saved = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveStatus, ref saveWarnings);
				fixture.Add("restored_save_ok", new JB(saved)); fixture.Add("restored_save_errors", new JN(saveStatus, isInteger: true)); fixture.Add("restored_save_warnings", new JN(saveWarnings, isInteger: true));
				WriteDiagnostic();
				if (!saved || saveStatus != 0) throw new SwExportFailure("save_failed", "owned restored copy could not save");
				// Setting doc to null after closing keeps the finally block from closing it a
				// second time. The saved copy's hash is recorded before it is reopened.
				sw.CloseDoc(doc.GetTitle());
				doc = null;
				fixture.Add("restored_saved_sha256", new JS(SwIntake.Sha256OfFile(working)));
				Open();
				// The depth after reopening is compared with exact double equality against the
				// depth read before any edit.
				if (((JN)PartSnapshot("restored_saved_reopened").Get("ThreadDepth")).Value != originalDepth.Value) throw new SwExportFailure("precondition", "restored parent depth differs after reopening");
				fixture.Add("completed", new JB(true));
				return fixture;
			}
			catch (Exception ex)
			{
				// The error text and any COM HRESULT are stored on the fixture before the
				// exception is rethrown unchanged.
				fixture.Set("fixture_error", new JS(ex.GetType().Name + ": " + ex.Message)); if (ex is COMException com) fixture.Set("com_hresult", new JN(com.ErrorCode, isInteger: true));
				throw;
			}
			finally
			 {
				try
				{
					// Only the owned copy, matched by path ignoring case, is touched. The inner
					// finally closes it even if restoring the toggle throws.
					if (doc != null && string.Equals(doc.GetPathName(), working, StringComparison.OrdinalIgnoreCase))
					{
						try
						{
							if (originalTrace.HasValue) doc.SetUserPreferenceToggle(DisplayPreferenceToggle, originalTrace.Value);
						}
						finally { sw.CloseDoc(doc.GetTitle()); }
					}
				}
				finally
			 {
				// These guards run whether the probe succeeded or failed. The source's hash and
				// write-time ticks must both equal the values taken at entry.
				var finalSha = SwIntake.Sha256OfFile(source); var finalStamp = File.GetLastWriteTimeUtc(source).Ticks;
				var unchanged = finalSha == sha && finalStamp == stamp;
				fixture.Set("source_sha_mtime_unchanged", new JB(unchanged));
				fixture.Set("original_depth_restored_before_save", new JB(restoredBeforePersistedSave));
				fixture.Set("final_document_count", new JN(sw.GetDocumentCount(), isInteger: true));
				fixture.Set("document_count_preserved", new JB(sw.GetDocumentCount() == baselineCount));
				if (activeBaselineTitle != null)
				{
					// The previously active document is reactivated without a rebuild, and the
					// returned error code is kept in the fixture.
					int activate = 0; sw.ActivateDoc3(activeBaselineTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activate);
					fixture.Set("restore_active_error", new JN(activate, isInteger: true));
				}
				// The diagnostic is written again so that it includes the guard results. A guard
				// failure thrown here replaces any exception already propagating.
				WriteDiagnostic();
				if (!unchanged || sw.GetDocumentCount() != baselineCount) throw new SwExportFailure("source_mismatch", "thread-depth source/document guards failed");
			 }
			}
			}
			// The thread-depth closure over this probe's own locals: the harness
			// opens, snapshots and saves the owned copy; the intervention probe edits
			// the parent depth and the owned child's linear dimension and restores them.
			void Log(string text) => new MultiThreadDepthHarness { output = output }.Log(text);
			// One harness is created per probe. The doc and originalDepth fields are refreshed on
			// every access, because doc is reassigned after closing and reopening.
			MultiThreadDepthHarness Harness()
			{
				harness ??= new MultiThreadDepthHarness { output = output, result = fixture, sw = sw, working = working, configuration = config, parentReference = parentReference, log = log, phases = phases };
				harness.doc = doc;
				harness.originalDepth = originalDepth;
				return harness;
			}
			// The depth probe is created once and wraps the shared harness, so its edits act on
			// the same open document.
			ThreadDepthProbe Depth() => depth ??= new ThreadDepthProbe { harness = Harness() };
			// The harness opens the copy, and its document is copied back into the local that the
			// cleanup inspects.
			void Open() { var h = Harness(); h.Open(); doc = h.doc; }
			JO PartSnapshot(string label) => Harness().Snapshot(label);
			void SetDisplay(bool value) => Harness().SetDimensionDisplay(value);
			// The parent/child/dimension state the restoration is checked against, with the
			// document's equations at that moment.
			JA EquationState(string label)
			{
				var state = Depth().Snapshot(label);
				Harness().originalState = state;
				var equations = DefaultCarrierEquations(doc);
				state.Add("equations", equations);
				return equations;
			}
			void set_parent_depth(double metres, string label) => Depth().SetParentDepth(metres, label);
			void set_linear_global(double metres, string label) => Depth().SetDimension(metres, label);
			// A full inspection snapshot; the "restored" snapshot first puts the parent depth and the
			// owned dimension back to their original state.
			void full_snapshot(string label)
			{
				if (label == "restored") Depth().Restore(label);
				Harness().Snapshot(label);
			}
			void WriteDiagnostic() => Harness().Save();
		}

		/// <summary>
		/// Builds a depth-first, pre-order census of a feature and all its nested sub-features.
		/// Each row holds the feature's name, type and native dimensions with their SI values.
		/// Features already seen, keyed by base64 persist reference, are skipped. A repeated
		/// display-dimension object, or a dimension that cannot be read, aborts the census.
		/// </summary>
		static JA WizardThreadDepthCensus(IModelDoc2 doc, IFeature parent)
		{
			var rows = new JA();
			var visited = new HashSet<string>(StringComparer.Ordinal);
			void Walk(IFeature feature)
			{
				var feature_reference = Convert.ToBase64String((byte[])((IModelDocExtension)doc.Extension).GetPersistReference3(feature));
				if (!visited.Add(feature_reference)) return;
				var feature_row = new JO();
				feature_row.Add("feature_reference", new JS(feature_reference));
				feature_row.Add("feature_name", new JS(feature.Name));
				feature_row.Add("feature_type", new JS(feature.GetTypeName2()));
				var dimensions = new JA();
				feature_row.Add("dimensions", dimensions);
				var seen_dimensions = new HashSet<long>();
				for (var native = feature.GetFirstDisplayDimension() as IDisplayDimension; native != null; native = feature.GetNextDisplayDimension(native) as IDisplayDimension)
				{
					// GetIUnknownForObject adds a COM reference. The address serves only as an
					// identity key, and the finally releases that reference right away.
					var unknown = Marshal.GetIUnknownForObject(native);
					try { if (!seen_dimensions.Add(unknown.ToInt64())) throw new SwExportFailure("precondition", "native display dimension census is cyclic"); }
					finally { Marshal.Release(unknown); }
					var dimension = native.GetDimension2(0);
					if (dimension == null) throw new SwExportFailure("precondition", "native dimension census is unavailable");
					var dimension_row = new JO();
					dimension_row.Add("dimension_name", new JS(dimension.FullName));
					dimension_row.Add("parameter_type", new JN(dimension.GetType(), isInteger: true));
					dimension_row.Add("display_type", new JN(native.Type2, isInteger: true));
					dimension_row.Add("driven_state", new JN(dimension.DrivenState, isInteger: true));
					dimension_row.Add("value_si", new JN(dimension.SystemValue, false, true));
					dimensions.Add(dimension_row);
				}
				rows.Add(feature_row);
				// Sub-features are walked recursively, so nesting depth becomes recursion depth.
				for (var child = feature.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature) Walk(child);
			}
			Walk(parent); return rows;
		}

		/// <summary>
		/// Takes the text before the first '=' and trims it. It returns the name only if that text
		/// is wrapped in double quotes: for example, "\"Len\" = 10" gives Len, while "Len = 10"
		/// gives null.
		/// </summary>
		internal static string ExactNameFromEquation(string equation)
		{
			var separator = equation.IndexOf('='); if (separator < 0) return null;
			var left = equation.Substring(0, separator).Trim();
			return left.Length >= 2 && left[0] == '"' && left[left.Length - 1] == '"' ? left.Substring(1, left.Length - 2) : null;
		}
		internal static JN SiNumber(double value) { return new JN(value, false, true); }
		internal static JN SiValue(double value) { return new JN(value, false, true); }
		internal static JN SiReading(double value) { return new JN(value, false, true); }
		/// <summary>
		/// Keeps the first two '@' segments. For example, "D1@Sketch1@Part" becomes "D1@Sketch1",
		/// and a name without '@' is returned as is.
		/// </summary>
		internal static string BaseDimension(string name) { return string.Join("@", name.Split('@').Take(2)); }
		/// <summary>
		/// Global mode matches a quoted left side exactly; otherwise the equation text must start
		/// with lhs followed by " =". Null equations count as empty. Exactly one match is required,
		/// and it must not be flagged disabled at its index.
		/// </summary>
		internal static int ActiveExactEquation(IEquationMgr manager, string lhs, bool global)
		{
			var indexes = Enumerable.Range(0, manager.GetCount()).Where(i => { var text = (manager.get_Equation(i) ?? "").Trim(); return global ? ExactNameFromEquation(text) == lhs : text.StartsWith(lhs + " =", StringComparison.Ordinal); }).ToArray();
			if (indexes.Length != 1 || SwEquationStates.ReadDisabled(manager)[indexes[0]]) throw new SwExportFailure("precondition", "exact active equation missing/ambiguous");
			return indexes[0];
		}
		internal static string SingleRhsAlias(string text)
		{
			// If there is no '=', the whole text is used. The pattern accepts one quoted name with
			// optional parentheses, so = ("Len") gives Len, while = "Len"*2 throws.
			var match = Regex.Match(text.Substring(text.IndexOf('=') + 1).Trim(), "^\\(*\\s*\"([^\"]+)\"\\s*\\)*$");
			if (!match.Success) throw new SwExportFailure("precondition", "source DIM is not a single direct named-global consumer");
			return match.Groups[1].Value;
		}
		internal static JN Metres(double value) { return new JN(value, false, true); }
		internal static JsonValue Bool(bool b) { return new JB(b); }
		internal static JsonValue InterfaceNumber(double n) => SimpleInterfaceNumber(n);
		/// <summary>
		/// Non-finite values throw NotSupportedException, which Read records as an error entry
		/// instead of propagating.
		/// </summary>
		internal static JsonValue FiniteNumber(double value)
		{
			if (double.IsNaN(value) || double.IsInfinity(value)) throw new NotSupportedException("native getter was nonfinite");
			return new JN(value);
		}

		/// <summary>
		/// Only COM, NotSupported and InvalidCast failures are turned into an {"error": ...} entry
		/// under the same name. Any other exception propagates.
		/// </summary>
		static void Read(string name, Func<JsonValue> getter, JO row)
		{
			try { row.Add(name, getter()); }
			catch (Exception e) when (e is COMException || e is NotSupportedException || e is InvalidCastException)
			{
				var error = new JO();
				error.Add("error", new JS(e.GetType().Name + ": " + e.Message));
				row.Add(name, error);
			}
		}
		/// <summary>
		/// True when the second '@' segment equals the child's name exactly. For example,
		/// "D1@Boss@Part" qualifies for a child named Boss.
		/// </summary>
		internal static bool Qualifies(string dimension, IFeature child)
		{
			var parts = dimension.Split('@');
			return parts.Length >= 2 && parts[1] == child.Name;
		}
		/// <summary>
		/// False when actual_owner is missing, holds an error or lacks a boolean "available". An
		/// unavailable owner counts as direct. An available owner needs same_as_enumerated_child to
		/// be true.
		/// </summary>
		internal static bool DirectNames(JO row)
		{
			var ao = row.Get("actual_owner") as JO; JsonValue unused;
			if (ao == null || ao.TryGet("error", out unused)) return false;
			var available = ao.Get("available") as JB; if (available == null) return false;
			if (!available.Value) return true;
			return ao.TryGet("same_as_enumerated_child", out var same) && same is JB same_value && same_value.Value;
		}
		sealed class WizardFixtureInputs
		{
			/// <summary>
			/// Twelve slots, each starting at -1.
			/// </summary>
			public double[] Values = Enumerable.Repeat(-1d, 12).ToArray();
			public double Diameter, Depth;
			public double Length;
			public bool BottomFace;
			public int? EditEndCondition;
		}
		sealed class SimpleHoleInputs
		{
			/// <summary>
			/// Defaults used for any key that the input JSON omits; lengths are in metres.
			/// </summary>
			public double Dia = .005, D1 = .006, D2 = .004, Dang1, Dang2; public bool Sd = true, Flip, Dir, Dchk1, Dchk2, Ddir1, Ddir2, OffsetReverse1, OffsetReverse2, TranslateSurface1, TranslateSurface2, UseFeatScope, UseAutoSelect = true, AssemblyFeatureScope, AutoSelectComponents, PropagateFeatureToParts; public int T1, T2; public JO Raw;
			public static SimpleHoleInputs Load(string path)
			{
				// Accepts only five named end conditions, each of which must also be a defined
				// enum name. It returns the enum's numeric value.
				int End(JsonValue value) {
					var text = value as JS; if (text == null || !new[] { "swEndCondBlind", "swEndCondThroughAll", "swEndCondUpToNext", "swEndCondMidPlane", "swEndCondThroughAllBoth" }.Contains(text.Value) || !Enum.IsDefined(typeof(swEndConditions_e), text.Value)) throw new SwExportFailure("precondition", "SimpleHole2 end requires an exact reference-free native swEndConditions_e name");
					return (int)Enum.Parse(typeof(swEndConditions_e), text.Value);
				}
				var result = new SimpleHoleInputs();
				// An empty path gives an empty object, so every default applies. JSON that is not
				// an object is rejected.
				var defaults = string.IsNullOrWhiteSpace(path) ? new JO() : Json.Parse(File.ReadAllText(path)) as JO;
				if (defaults == null) throw new SwExportFailure("precondition", "SimpleHole2 inputs must be a native-argument object in SI metres/radians");
				var numericFields = new Dictionary<string, Action<double>> { { "Dia", v => result.Dia = v }, { "D1", v => result.D1 = v }, { "D2", v => result.D2 = v }, { "Dang1", v => result.Dang1 = v }, { "Dang2", v => result.Dang2 = v } };
				var boolFields = new Dictionary<string, Action<bool>> { { "Sd", v => result.Sd = v }, { "Flip", v => result.Flip = v }, { "Dir", v => result.Dir = v }, { "Dchk1", v => result.Dchk1 = v }, { "Dchk2", v => result.Dchk2 = v }, { "Ddir1", v => result.Ddir1 = v }, { "Ddir2", v => result.Ddir2 = v }, { "OffsetReverse1", v => result.OffsetReverse1 = v }, { "OffsetReverse2", v => result.OffsetReverse2 = v }, { "TranslateSurface1", v => result.TranslateSurface1 = v }, { "TranslateSurface2", v => result.TranslateSurface2 = v }, { "UseFeatScope", v => result.UseFeatScope = v }, { "UseAutoSelect", v => result.UseAutoSelect = v }, { "AssemblyFeatureScope", v => result.AssemblyFeatureScope = v }, { "AutoSelectComponents", v => result.AutoSelectComponents = v }, { "PropagateFeatureToParts", v => result.PropagateFeatureToParts = v } };
				// Each key goes to the numeric table, the boolean table or T1/T2. Any other key
				// fails, as do wrong JSON types and non-finite numbers.
				foreach (var pair in defaults.Items)
				{
					if (numericFields.TryGetValue(pair.Key, out var target)) { if (!(pair.Value is JN number) || double.IsNaN(number.Value) || double.IsInfinity(number.Value)) throw new SwExportFailure("precondition", "SimpleHole2 numeric inputs must be finite SI values"); target(number.Value); }
					else if (boolFields.TryGetValue(pair.Key, out var flag)) { if (!(pair.Value is JB boolean)) throw new SwExportFailure("precondition", "SimpleHole2 flags must be actual booleans"); flag(boolean.Value); }
					else if (pair.Key == "T1") result.T1 = End(pair.Value);
					else if (pair.Key == "T2") result.T2 = End(pair.Value);
					else throw new SwExportFailure("precondition", "unknown SimpleHole2 native creator argument: " + pair.Key);
				}
				// Dia must be positive, depths must be non-negative, and draft angles must lie in
				// [0, π/2).
				if (result.Dia <= 0 || result.D1 < 0 || result.D2 < 0 || result.Dang1 < 0 || result.Dang2 < 0 || result.Dang1 >= Math.PI / 2 || result.Dang2 >= Math.PI / 2)
					throw new SwExportFailure("precondition", "invalid SimpleHole2 diameter/depth/draft SI range");
				if (result.AssemblyFeatureScope || result.PropagateFeatureToParts) throw new SwExportFailure("precondition", "SimpleHole2 stock fixture is a part, not an assembly feature");
				if (result.UseFeatScope && !result.UseAutoSelect) throw new SwExportFailure("precondition", "manual selected-body scope requires an independently qualified native selection mark; use automatic one-body part scope for this fixture");
				// Raw is rebuilt from the final values, not from the input, so defaults appear in
				// it too.
				result.Raw = new JO(); foreach (var item in numericFields) result.Raw.Add(item.Key, new JN(item.Key == "Dia" ? result.Dia : item.Key == "D1" ? result.D1 : item.Key == "D2" ? result.D2 : item.Key == "Dang1" ? result.Dang1 : result.Dang2));
				// Reflection reads each public field whose name equals the table key, so a key
				// must keep the same spelling as its field.
				foreach (var item in boolFields) { var field = typeof(SimpleHoleInputs).GetField(item.Key); result.Raw.Add(item.Key, new JB((bool)field.GetValue(result))); }
				result.Raw.Add("T1", new JS(Enum.GetName(typeof(swEndConditions_e), result.T1)));
				result.Raw.Add("T2", new JS(Enum.GetName(typeof(swEndConditions_e), result.T2)));
				return result;
			}
		}
	}
}
