/*
 * Converts the cohort's on-disk records (the baseline, the runner intent, the worker launch intent
 * and the one-line member rows) between JSON text and record objects, and supplies predicates that
 * compare a parsed record with a caller's identity. Each parser casts the Json.Parse result to an
 * object, checks for version 1, then reads required fields in a fixed order, throwing
 * JournalCohortError at the first missing or mistyped one; optional timestamps and the baseline's
 * cohort key fall back to defaults. All records share ParseIdentity and IdentityToJson for their
 * (pid, creation filetime) pairs, and PositiveInt bounds every pid and version. Writers map nulls
 * to empty strings, and member rows carry journal_dir only for kind member.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;

// JournalCohort partial file "records": the baseline, intent, worker launch
// intent and member row record shapes and their JSON conversions.
namespace ElveVel.Executor.Core
{
    public static partial class JournalCohort
    {
        /// <summary>Encodes a cohort baseline record.</summary>
        public static string WriteBaseline(CohortBaseline baseline)
        {
            // BaselineToJson adds the keys in a fixed order, which JsonValue.Object keeps;
            // Json.Write renders that tree.
            return Json.Write(BaselineToJson(baseline));
        }

        /// <summary>Decodes cohort baseline record text.</summary>
        public static CohortBaseline ParseBaseline(string text)
        {
            JsonValue.Object root;
            try
            {
                // The cast sits inside the try, so a well-formed document whose root is not an
                // object, such as an array, fails with InvalidCastException and is reported as the
                // same not-valid-JSON error as a syntax failure.
                root = (JsonValue.Object)Json.Parse(text);
            }
            catch (Exception error)
            {
                throw new JournalCohortError(
                    "the cohort baseline record is not valid JSON: " + error.Message);
            }

            var baseline = new CohortBaseline();
            JsonValue versionValue;
            // The true branch is empty; because the else always throws, versionNumber is
            // definitely assigned after the if and used below. Every required field in this file
            // is read this way.
            if (root.TryGet("version", out versionValue) &&
                versionValue is JsonValue.Number versionNumber && versionNumber.IsInteger)
            {
            }
            else
            {
                throw new JournalCohortError("the cohort baseline record has no integer version");
            }
            // PositiveInt runs before the version test, so a version of 0 or -1 is reported as not
            // a positive integer rather than as an unknown version.
            baseline.Version = PositiveInt(versionNumber, "cohort baseline version");
            // A version of 2 passes PositiveInt and stops here, so the record is left as it is
            // rather than half-read.
            if (baseline.Version != 1)
            {
                throw new JournalCohortError(
                    "unknown cohort baseline record version " +
                    baseline.Version.ToString(CultureInfo.InvariantCulture) +
                    " (understood: 1); leaving it untouched");
            }

            JsonValue originalValue;
            if (root.TryGet("original", out originalValue) &&
                originalValue is JsonValue.String originalString)
            {
            }
            else
            {
                throw new JournalCohortError(
                    "the cohort baseline record has no original value");
            }
            baseline.OriginalValue = originalString.Value;

            JsonValue kindValue;
            if (root.TryGet("original_kind", out kindValue) &&
                kindValue is JsonValue.String kindString)
            {
            }
            else
            {
                throw new JournalCohortError(
                    "the cohort baseline record has no original registry kind");
            }
            baseline.OriginalKind = kindString.Value;

            JsonValue ownerValue;
            if (root.TryGet("owner", out ownerValue) &&
                ownerValue is JsonValue.Object ownerObject)
            {
            }
            else
            {
                throw new JournalCohortError(
                    "the cohort baseline record has no owner identity object");
            }
            // The owner is a nested object holding its own pid and creation_filetime, unlike
            // member rows, whose identity fields sit at the top level.
            baseline.Owner = ParseIdentity(ownerObject);

            JsonValue keyValue;
            // cohort_key is optional on read: absent or non-string gives null. BaselineToJson
            // writes a null key as "", so it comes back as an empty string after a round trip;
            // MayJoin refuses null and empty alike.
            baseline.CohortKey =
                root.TryGet("cohort_key", out keyValue) && keyValue is JsonValue.String
                    ? ((JsonValue.String)keyValue).Value
                    : null;

            JsonValue createdValue;
            // A missing or non-string created_utc becomes an empty string instead of failing the
            // parse.
            baseline.CreatedUtc =
                root.TryGet("created_utc", out createdValue) && createdValue is JsonValue.String
                    ? ((JsonValue.String)createdValue).Value
                    : "";

            return baseline;
        }

        private static JsonValue.Object BaselineToJson(CohortBaseline baseline)
        {
            // Needs a non-null Owner for IdentityToJson; every string field is written, with null
            // mapped to "", so ParseBaseline always finds original and original_kind in a record
            // written here.
            var root = new JsonValue.Object();
            // Version is not checked on write; only a value of 1 parses back.
            root.Add("version", new JsonValue.Number(baseline.Version, true));
            root.Add("original", new JsonValue.String(baseline.OriginalValue ?? ""));
            root.Add("original_kind", new JsonValue.String(baseline.OriginalKind ?? ""));
            root.Add("owner", IdentityToJson(baseline.Owner));
            root.Add("cohort_key", new JsonValue.String(baseline.CohortKey ?? ""));
            root.Add("created_utc", new JsonValue.String(baseline.CreatedUtc ?? ""));
            return root;
        }

        /// <summary>Encodes an intent record.</summary>
        public static string WriteIntent(CohortIntent intent)
        {
            // Same shape as WriteBaseline, over the IntentToJson tree.
            return Json.Write(IntentToJson(intent));
        }

        /// <summary>Decodes cohort intent record text.</summary>
        public static CohortIntent ParseIntent(string text)
        {
            JsonValue.Object root;
            try
            {
                // As in ParseBaseline, a root that is not a JSON object is reported as invalid
                // JSON.
                root = (JsonValue.Object)Json.Parse(text);
            }
            catch (Exception error)
            {
                throw new JournalCohortError(
                    "the cohort intent record is not valid JSON: " + error.Message);
            }

            var intent = new CohortIntent();
            JsonValue versionValue;
            if (root.TryGet("version", out versionValue) &&
                versionValue is JsonValue.Number versionNumber && versionNumber.IsInteger)
            {
            }
            else
            {
                throw new JournalCohortError("the cohort intent record has no integer version");
            }
            // A non-positive version fails inside PositiveInt; any version other than 1 fails just
            // below.
            intent.Version = PositiveInt(versionNumber, "cohort intent version");
            if (intent.Version != 1)
            {
                throw new JournalCohortError(
                    "unknown cohort intent record version " +
                    intent.Version.ToString(CultureInfo.InvariantCulture) +
                    " (understood: 1); leaving it untouched");
            }

            JsonValue digestValue;
            if (root.TryGet("cohort_key_sha256", out digestValue) &&
                digestValue is JsonValue.String digestString)
            {
            }
            else
            {
                throw new JournalCohortError("the cohort intent record has no cohort key digest");
            }
            // The digest is kept as read, with no length or hex check; IntentMatches compares it
            // ordinally, so letter case matters.
            intent.CohortKeySha256 = digestString.Value;

            JsonValue runnerValue;
            if (root.TryGet("runner", out runnerValue) &&
                runnerValue is JsonValue.Object runnerObject)
            {
            }
            else
            {
                throw new JournalCohortError(
                    "the cohort intent record has no runner identity object");
            }
            // The runner is a nested (pid, creation filetime) object read by ParseIdentity.
            intent.Runner = ParseIdentity(runnerObject);

            JsonValue jobValue;
            if (root.TryGet("job_name", out jobValue) &&
                jobValue is JsonValue.String jobString)
            {
            }
            else
            {
                throw new JournalCohortError("the cohort intent record has no job name");
            }
            intent.JobName = jobString.Value;

            JsonValue createdValue;
            intent.CreatedUtc =
                root.TryGet("created_utc", out createdValue) && createdValue is JsonValue.String
                    ? ((JsonValue.String)createdValue).Value
                    : "";

            return intent;
        }

        private static JsonValue.Object IntentToJson(CohortIntent intent)
        {
            var root = new JsonValue.Object();
            // Nothing here requires a non-empty digest or job name; a null one is written as ""
            // and reads back as an empty string.
            root.Add("version", new JsonValue.Number(intent.Version, true));
            root.Add("cohort_key_sha256", new JsonValue.String(intent.CohortKeySha256 ?? ""));
            root.Add("runner", IdentityToJson(intent.Runner));
            root.Add("job_name", new JsonValue.String(intent.JobName ?? ""));
            root.Add("created_utc", new JsonValue.String(intent.CreatedUtc ?? ""));
            return root;
        }

        /// <summary>
        /// The cohort-key digest the intent record carries: lowercase hex
        /// SHA-256 of the UTF-8 bytes of the exact cohort key string.
        /// </summary>
        public static string CohortKeyDigest(string cohortKey)
        {
            using (var sha = SHA256.Create())
            {
                // A null key hashes as the empty string.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(cohortKey ?? ""));
                // The 32 hash bytes render as uppercase hex pairs joined by dashes; dropping the
                // dashes and lowercasing leaves 64 lowercase hex characters, the form the two
                // match predicates compare ordinally.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// True when the intent's digest matches byte for byte AND its
        /// (pid, filetime) runner identity matches AND its job name equals
        /// the given job name.
        /// </summary>
        public static bool IntentMatches(
            CohortIntent intent, string cohortKeySha256, CohortIdentity runner, string jobName)
        {
            // Null digest or job name arguments compare as "". The runner must match on both pid
            // and creation filetime, so a later process that reuses the pid with another creation
            // time does not match. A null intent or runner on either side gives false instead of
            // throwing.
            return intent != null &&
                string.Equals(intent.CohortKeySha256, cohortKeySha256 ?? "", StringComparison.Ordinal) &&
                intent.Runner != null && runner != null &&
                intent.Runner.Pid == runner.Pid &&
                intent.Runner.CreationFiletime == runner.CreationFiletime &&
                string.Equals(intent.JobName, jobName ?? "", StringComparison.Ordinal);
        }


        /// <summary>
        /// Decodes one worker launch intent record. The version is required
        /// and must be 1; the role must be "worker" or "finalize".
        /// </summary>
        public static WorkerLaunchIntent ParseLaunchIntent(string text)
        {
            JsonValue.Object root;
            try
            {
                root = (JsonValue.Object)Json.Parse(text);
            }
            catch (Exception error)
            {
                throw new JournalCohortError(
                    "a worker launch intent is not valid JSON: " + error.Message);
            }

            var intent = new WorkerLaunchIntent();
            JsonValue versionValue;
            if (root.TryGet("version", out versionValue) &&
                versionValue is JsonValue.Number versionNumber && versionNumber.IsInteger)
            {
            }
            else
            {
                throw new JournalCohortError("a worker launch intent has no integer version");
            }

            // A version of 0 fails inside PositiveInt; only 1 gets past the check below.
            intent.Version = PositiveInt(versionNumber, "worker launch intent version");
            if (intent.Version != 1)
            {
                throw new JournalCohortError(
                    "unknown worker launch intent version " +
                    intent.Version.ToString(CultureInfo.InvariantCulture) +
                    " (understood: 1); leaving it untouched");
            }

            JsonValue digestValue;
            if (root.TryGet("cohort_key_sha256", out digestValue) &&
                digestValue is JsonValue.String digestString)
            {
            }
            else
            {
                throw new JournalCohortError("a worker launch intent has no cohort key digest");
            }

            intent.CohortKeySha256 = digestString.Value;

            JsonValue runnerValue;
            if (root.TryGet("runner", out runnerValue) &&
                runnerValue is JsonValue.Object runnerObject)
            {
            }
            else
            {
                throw new JournalCohortError("a worker launch intent has no runner identity object");
            }

            // The runner identity binds the launch to the process that wrote it;
            // LaunchIntentMatches compares it with the caller's runner.
            intent.Runner = ParseIdentity(runnerObject);

            JsonValue workerValue;
            if (root.TryGet("worker", out workerValue) &&
                workerValue is JsonValue.Object workerObject)
            {
            }
            else
            {
                throw new JournalCohortError("a worker launch intent has no worker identity object");
            }

            // The worker identity names the launched process; LaunchIntentMatches compares it with
            // the caller's own identity.
            intent.Worker = ParseIdentity(workerObject);

            JsonValue roleValue;
            // Role comparison is ordinal and case-sensitive: "Worker", or "finalize" with a
            // trailing space, is rejected.
            if (root.TryGet("role", out roleValue) && roleValue is JsonValue.String roleString &&
                (roleString.Value == "worker" || roleString.Value == "finalize"))
            {
            }
            else
            {
                throw new JournalCohortError("a worker launch intent has an unknown role");
            }

            intent.Role = roleString.Value;

            JsonValue drainedValue;
            // Optional; absent or non-string gives an empty string, the same value
            // LaunchIntentToJson writes for a null timestamp.
            intent.PreFinalizerDrainedUtc =
                root.TryGet("pre_finalizer_drained_utc", out drainedValue) &&
                drainedValue is JsonValue.String drainedString
                    ? drainedString.Value
                    : "";

            JsonValue createdValue;
            intent.CreatedUtc =
                root.TryGet("created_utc", out createdValue) && createdValue is JsonValue.String
                    ? ((JsonValue.String)createdValue).Value
                    : "";

            return intent;
        }

        /// <summary>
        /// Encodes a worker launch intent.
        /// </summary>
        public static string WriteLaunchIntent(WorkerLaunchIntent intent)
        {
            return Json.Write(LaunchIntentToJson(intent));
        }

        /// <summary>
        /// A worker launch intent encoded as a JsonValue tree. A missing
        /// drained timestamp is an empty string, never a fabricated "now".
        /// </summary>
        private static JsonValue.Object LaunchIntentToJson(WorkerLaunchIntent intent)
        {
            var root = new JsonValue.Object();
            root.Add("version", new JsonValue.Number(intent.Version, true));
            root.Add("cohort_key_sha256", new JsonValue.String(intent.CohortKeySha256 ?? ""));
            root.Add("runner", IdentityToJson(intent.Runner));
            root.Add("worker", IdentityToJson(intent.Worker));
            // Role is written as given; a role other than worker or finalize, including a null one
            // written as "", is refused when ParseLaunchIntent reads it back.
            root.Add("role", new JsonValue.String(intent.Role ?? ""));
            root.Add("pre_finalizer_drained_utc",
                new JsonValue.String(intent.PreFinalizerDrainedUtc ?? ""));
            root.Add("created_utc", new JsonValue.String(intent.CreatedUtc ?? ""));
            return root;
        }

        /// <summary>
        /// True when an intent matches the cohort key digest AND the runner
        /// identity AND this process's own identity AND the role — all four,
        /// byte-exact.
        /// </summary>
        public static bool LaunchIntentMatches(
            WorkerLaunchIntent intent, string cohortKeySha256, CohortIdentity runner,
            CohortIdentity self, string role)
        {
            // Both identities compare pid and creation filetime, and digest and role compare
            // ordinally, with null arguments treated as "". Example: an intent for role "worker"
            // checked with role "finalize" is false even when digest, runner and worker all agree.
            return intent != null &&
                string.Equals(intent.CohortKeySha256, cohortKeySha256 ?? "", StringComparison.Ordinal) &&
                intent.Runner != null && runner != null &&
                intent.Runner.Pid == runner.Pid &&
                intent.Runner.CreationFiletime == runner.CreationFiletime &&
                intent.Worker != null && self != null &&
                intent.Worker.Pid == self.Pid &&
                intent.Worker.CreationFiletime == self.CreationFiletime &&
                string.Equals(intent.Role, role ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The refusal a serial session reports while cohort records are
        /// present.
        /// </summary>
        public static string CohortRecordsRefusal(string blocker)
        {
            // The blocker text is placed in the parentheses as given; this method only builds the
            // message.
            return "parallel-capture cohort records are present (" + blocker +
                "); a serial session refuses to touch the SolidWorks journal setting while " +
                "any cohort record exists, and runner-death recovery is deliberately " +
                "fail-closed — the parent must inspect the owned tree and clear the records";
        }

        /// <summary>Encodes one registry or drained line in compact form.</summary>
        public static string WriteMemberRow(CohortMemberRow row)
        {
            // ParseMemberRow reads one row from one line, so the compact form is what each
            // registry or drained line holds.
            return MemberRowToJson(row).WriteCompact();
        }

        /// <summary>
        /// Parses one registry or drained line: the kind must be "member" or
        /// "sw", the (pid, filetime) identity is required, and journal_dir is
        /// read when present.
        /// </summary>
        public static CohortMemberRow ParseMemberRow(string line)
        {
            JsonValue.Object root;
            try
            {
                root = (JsonValue.Object)Json.Parse(line);
            }
            catch (Exception error)
            {
                throw new JournalCohortError(
                    "a cohort member row is not valid JSON: " + error.Message);
            }

            var row = new CohortMemberRow();
            JsonValue kindValue;
            if (root.TryGet("kind", out kindValue) &&
                kindValue is JsonValue.String kindString &&
                (kindString.Value == "member" || kindString.Value == "sw"))
            {
            }
            else
            {
                throw new JournalCohortError("a cohort member row has an unknown kind");
            }

            row.Kind = kindString.Value;
            // The identity is read from the row object itself, so pid and creation_filetime sit
            // beside kind rather than in a nested object as in the baseline and intents.
            row.Identity = ParseIdentity(root);

            // A missing journal_dir leaves the row's path unset, distinct from
            // an empty one.
            JsonValue journalValue;
            if (root.TryGet("journal_dir", out journalValue) &&
                journalValue is JsonValue.String journalString)
            {
                row.JournalDir = journalString.Value;
            }

            return row;
        }

        /// <summary>The canonical registry-row object; journal_dir is written
        /// only for a member row.</summary>
        private static JsonValue.Object MemberRowToJson(CohortMemberRow row)
        {
            var root = new JsonValue.Object();
            // Kind is written without a check; ParseMemberRow accepts only "member" and "sw".
            root.Add("kind", new JsonValue.String(row.Kind));
            // Pid and filetime go at the top level, where ParseMemberRow reads them through
            // ParseIdentity on the root.
            root.Add("pid", new JsonValue.Number(row.Identity.Pid, true));
            root.Add(
                "creation_filetime",
                new JsonValue.String(row.Identity.CreationFiletime.ToString(CultureInfo.InvariantCulture)));

            // An sw row gets no journal_dir, so on parse its JournalDir stays unset; a member row
            // with a null JournalDir is written as "" and parses back as empty, not unset.
            if (row.Kind == "member")
            {
                root.Add("journal_dir", new JsonValue.String(row.JournalDir ?? ""));
            }

            return root;
        }

        /// <summary>Extracts and strictly checks a record's (pid, filetime)
        /// identity pair.</summary>
        private static CohortIdentity ParseIdentity(JsonValue.Object obj)
        {
            JsonValue pidValue;
            // pid must be an integer-flagged number and creation_filetime a decimal string parsing
            // to a long above zero. Example: pid 42 with creation_filetime "7" gives Pid 42 and
            // CreationFiletime 7, while "0", "-7" or "7.5" fall through to the error below.
            if (obj.TryGet("pid", out pidValue) && pidValue is JsonValue.Number pidNumber &&
                pidNumber.IsInteger)
            {
                JsonValue filetimeValue;
                // The filetime travels as a string because Number keeps a double, which holds
                // integers exactly only up to 2^53, while a long needs all 64 bits.
                // NumberStyles.Integer still allows surrounding whitespace and a sign; the > 0
                // test rejects zero and negatives.
                if (obj.TryGet("creation_filetime", out filetimeValue) &&
                    filetimeValue is JsonValue.String filetimeString &&
                    long.TryParse(
                        filetimeString.Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var fileTimeRaw) &&
                    fileTimeRaw > 0)
                {
                    return new CohortIdentity
                    {
                        Pid = PositiveInt(pidNumber, "process pid"),
                        CreationFiletime = fileTimeRaw
                    };
                }
            }

            // Every failure above gives this one message, except a pid outside PositiveInt's
            // range, which raises PositiveInt's own error.
            throw new JournalCohortError(
                "a cohort record identity is missing its pid or creation filetime");
        }

        /// <summary>An exact integer between 1 and int.MaxValue.</summary>
        private static int PositiveInt(JsonValue.Number value, string field)
        {
            // The double is checked before any conversion, so NaN, infinities and out-of-range
            // values fail with a field-named error instead of producing an arbitrary cast result.
            // Example: 3 returns 3; 0 and 2147483648 both throw.
            if (!value.IsInteger || double.IsNaN(value.Value) ||
                double.IsInfinity(value.Value) ||
                value.Value < 1 || value.Value > 2147483647)
            {
                throw new JournalCohortError("the " + field + " must be a positive 32-bit integer");
            }

            // AsInt truncates to long; the range test above has already bounded the value to int,
            // so the checked narrowing does not overflow.
            return checked((int)value.AsInt);
        }

        /// <summary>An identity's on-disk form: the pid as a number and the
        /// filetime as a decimal string.</summary>
        private static JsonValue.Object IdentityToJson(CohortIdentity identity)
        {
            // Needs a non-null identity; the pid is written as an integer-flagged number and the
            // filetime as its invariant-culture decimal string, the exact pair ParseIdentity
            // demands.
            var root = new JsonValue.Object();
            root.Add("pid", new JsonValue.Number(identity.Pid, true));
            root.Add(
                "creation_filetime",
                new JsonValue.String(identity.CreationFiletime.ToString(CultureInfo.InvariantCulture)));
            return root;
        }

        /// <summary>
        /// True when the baseline and the caller carry the same non-empty
        /// cohort key.
        /// </summary>
        public static bool MayJoin(CohortBaseline baseline, string cohortKey)
        {
            // Null or empty on either side refuses the join, so two keyless records never match;
            // otherwise the keys must be equal ordinally, case included.
            return !string.IsNullOrEmpty(baseline.CohortKey) && !string.IsNullOrEmpty(cohortKey) &&
                string.Equals(baseline.CohortKey, cohortKey, StringComparison.Ordinal);
        }
    }
}
