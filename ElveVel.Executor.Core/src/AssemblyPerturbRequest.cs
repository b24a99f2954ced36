/*
 * Turns the JSON text of a perturb-assembly request into its edits, in request order, or throws
 * AssemblyPerturbRequestError naming the first bad entry by a path such as edits[2].id. Parse
 * checks the root and the edits array, then reads each row through Text and Number, checks the
 * id's characters and uniqueness, and fills the fields its kind needs. The first failure ends the
 * parse, so callers get either every edit or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Reads a perturb-assembly request:
    /// {"edits": [{"id", "kind": "part_dimension", "document_path", "configuration"?, "dimension", "value_si"}
    ///           | {"id", "kind": "mate_dimension", "mate", "value_si"}, ...]}.
    /// Ids name the edit's evidence files, so they are unique and file-name safe.
    /// </summary>
    public static class AssemblyPerturbRequest
    {
        public static IReadOnlyList<AssemblyPerturbEdit> Parse(string text)
        {
            JsonValue root;
            // The parser's JsonError is rethrown as the request error, so callers catch a single
            // exception type for any unreadable request.
            try { root = Json.Parse(text); }
            catch (JsonError e) { throw new AssemblyPerturbRequestError("the perturb request is not JSON: " + e.Message); }
            var request = root as JsonValue.Object;
            if (request == null)
                throw new AssemblyPerturbRequestError("the perturb request is not an object");
            JsonValue rawEdits;
            // A missing "edits" and one that is not an array both become null, so either case,
            // like an empty array, reports that no edits are listed.
            var edits = request.TryGet("edits", out rawEdits) ? rawEdits as JsonValue.Array : null;
            if (edits == null || edits.Items.Count == 0)
                throw new AssemblyPerturbRequestError("the perturb request lists no edits");
            var result = new List<AssemblyPerturbEdit>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < edits.Items.Count; i++)
            {
                string where = "edits[" + i + "]";
                var row = edits.Items[i] as JsonValue.Object;
                if (row == null)
                    throw new AssemblyPerturbRequestError(where + " is not an object");
                // Fields are read in this order, so a row that lacks both id and kind reports the
                // missing id.
                var edit = new AssemblyPerturbEdit
                {
                    Id = Text(row, "id", where, true),
                    Kind = Text(row, "kind", where, true),
                    ValueSi = Number(row, "value_si", where),
                };
                // Id is never null here because Text with required true throws first; an id of
                // only dots, such as "..", passes the character check but trims to nothing and is
                // refused, while "a.b" is accepted.
                if (edit.Id.Any(c => !(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')) || edit.Id.Trim('.').Length == 0)
                    throw new AssemblyPerturbRequestError(where + ".id must use letters, digits, '-', '_' and '.' only");
                // Evidence files are named by id, and the file system may ignore letter case.
                if (!ids.Add(edit.Id))
                    throw new AssemblyPerturbRequestError(where + ".id " + edit.Id + " is repeated");
                if (edit.Kind == "part_dimension")
                {
                    edit.DocumentPath = Text(row, "document_path", where, true);
                    // Configuration is optional: an absent key or JSON null gives null (the active
                    // configuration), but an empty string is still refused by Text.
                    edit.Configuration = Text(row, "configuration", where, false);
                    edit.Dimension = Text(row, "dimension", where, true);
                }
                else if (edit.Kind == "mate_dimension")
                {
                    edit.Mate = Text(row, "mate", where, true);
                }
                else
                {
                    // Kind is compared exactly and case-sensitively, so "Part_Dimension" lands
                    // here.
                    throw new AssemblyPerturbRequestError(where + ".kind must be part_dimension or mate_dimension, not " + edit.Kind);
                }
                result.Add(edit);
            }
            return result;
        }

        private static string Text(JsonValue.Object row, string key, string where, bool required)
        {
            JsonValue value;
            // A key that holds JSON null counts as absent, so it is missing when required and null
            // otherwise.
            if (!row.TryGet(key, out value) || value.IsNull())
            {
                if (required) throw new AssemblyPerturbRequestError(where + "." + key + " is missing");
                return null;
            }
            var text = value as JsonValue.String;
            if (text == null || text.Value.Length == 0)
                throw new AssemblyPerturbRequestError(where + "." + key + " must be a non-empty string");
            return text.Value;
        }

        private static double Number(JsonValue.Object row, string key, string where)
        {
            JsonValue value;
            // A missing key and a non-number value, such as the string "5", both leave number null
            // and fail the same way.
            var number = row.TryGet(key, out value) ? value as JsonValue.Number : null;
            if (number == null || double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                throw new AssemblyPerturbRequestError(where + "." + key + " must be a finite number");
            return number.Value;
        }
    }
}
